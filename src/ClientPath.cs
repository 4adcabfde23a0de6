namespace home_file_manager;

/// <summary>
/// ãƒ­ãƒ¼ã‚«ãƒ«ãƒ‡ãƒ¼ã‚¿ã‚¯ãƒ©ã‚¹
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
