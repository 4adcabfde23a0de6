/*
 * Carries one message string, which is set once in the constructor.
 */
namespace home_file_manager;

// 汎用的なエラーメッセージ。
public class ErrorMessage
{
    public string Message { get; }

    public ErrorMessage(string message)
    {
        Message = message;
    }
}
