using System;

namespace Launcher
{
    /// <summary>
    /// What the worker needs to log in: the stored autologin cookies, or an email and password.
    /// </summary>
    class LoginSettings
    {
        public String autologin;
        public String email;
        public String password;
        public Boolean remember = false;

        public LoginSettings(String realmURL, String autologin)
        {
            this.autologin = autologin;
        }

        public LoginSettings(String realmURL, String email, String password)
        {
            this.email = email;
            this.password = password;
        }
    }
}
