/*
 * Holds proxy server, port and credentials as plain properties and turns them into an IWebProxy
 * for outgoing web requests. Until a non-blank server and a positive port are both set, the result
 * is the empty proxy.
 */
using System;
using System.Net;

namespace XFile
{
    /// <summary>
    /// Defines network settings.
    /// </summary>
	public class ProxySettings
	{
        /// <summary>
        /// Server of proxy.
        /// </summary>
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// User.
        /// </summary>
        public string User
        {
            get { return _user; }
            set { _user = value; }
        }

        /// <summary>
        /// Password.
        /// </summary>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Port.
        /// </summary>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        internal IWebProxy Proxy
        {
            get
            {
                // A new proxy object is built on every read. A server of only spaces, or a port of
                // zero or below (including the default -1), falls back to GlobalProxySelection's
                // empty proxy, which sends requests directly.
                if ( _server != null && _server.Trim().Length != 0 && _port > 0 )
                {
                    IWebProxy proxy = new WebProxy(_server.Trim(), _port);

                    // A null or empty user name means no credentials.
                    if( _user != null && _user.Length != 0 )
                    {
                        proxy.Credentials = new NetworkCredential( _user, _password );
                    }

                    return proxy;
                }

                return GlobalProxySelection.GetEmptyWebProxy();
            }
        }

        private string _server = string.Empty;
        private string _user = string.Empty;
        private string _password = string.Empty;
        private int _port = -1;
	}
}
