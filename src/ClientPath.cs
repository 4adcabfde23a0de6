/*
 * Holds a Client and a path string, both set once in the constructor.
 */
namespace home_file_manager;

/// <summary>
/// ローカルデータクラス
/// </summary>
public class ClientPath
{
    public Client Client { get; }

    public string Path { get; }

    public ClientPath(Client client, string path)
    {
        Client = client;
        Path = path;
    }
}
