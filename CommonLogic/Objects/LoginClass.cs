namespace CommonLogic.Objects
{
    /// <summary>A saved cloud account: engine, user (account name) and password (key).</summary>
    public partial class LoginClass
    {
        public string cloudEngine;
        public string username;
        public string password;
    }
}
