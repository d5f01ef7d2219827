namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// A client registered through the proxy, kept so it can be registered again with a new primary server.
    /// </summary>
    public class UserCredentialInfo
    {
        public UserCredentialInfo(string machine, string user, string password, string domain, bool encrypted, string clientId)
        {
            Machine = machine;
            User = user;
            Password = password;
            Domain = domain;
            Encrypted = encrypted;
            ClientId = clientId;
        }

        public string Machine { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }
        public string Domain { get; private set; }
        public bool Encrypted { get; private set; }
        public string ClientId { get; private set; }
    }
}
