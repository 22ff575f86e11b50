// Stand-in for the host server (not available here): its remoting helper. .NET Remoting is not in
// .NET 10, so the helper only keeps the registered channel infos under new identifiers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Torretra.Helpers.Remoting
{
    /// <summary>
    /// Base class of the host's objects that are reached through remoting.
    /// </summary>
    public class RemotingObject
    {
    }

    /// <summary>
    /// A client channel to register; the stand-in opens no channel, so it keeps nothing of it.
    /// </summary>
    public class ClientChannelInfo
    {
        #region Constructors and Destructors

        public ClientChannelInfo(string name, string protocol, IDictionary properties)
        {
        }

        #endregion
    }

    /// <summary>
    /// A server channel to register; the stand-in opens no channel, so it keeps nothing of it.
    /// </summary>
    public class ServerChannelInfo
    {
        #region Constructors and Destructors

        public ServerChannelInfo(string name, string protocol, int port, IDictionary properties)
        {
        }

        #endregion
    }

    /// <summary>
    /// Keeps the registered client and server channels.
    /// </summary>
    public class RemotingHelper
    {
        #region Fields

        private static readonly RemotingHelper current = new RemotingHelper();

        private readonly Dictionary<Guid, ClientChannelInfo> clientChannels = new Dictionary<Guid, ClientChannelInfo>();

        private readonly Dictionary<Guid, ServerChannelInfo> serverChannels = new Dictionary<Guid, ServerChannelInfo>();

        #endregion

        #region Public Properties

        public static RemotingHelper Current
        {
            get { return current; }
        }

        #endregion

        #region Public Methods

        public Guid RegisterClientChannel(ClientChannelInfo info)
        {
            return Register(this.clientChannels, info);
        }

        /// <summary>
        /// The removed channel's info, null when the identifier is unknown.
        /// </summary>
        public ClientChannelInfo UnRegisterClientChannel(Guid identifier)
        {
            return UnRegister(this.clientChannels, identifier);
        }

        public Guid RegisterServerChannel(ServerChannelInfo info)
        {
            return Register(this.serverChannels, info);
        }

        /// <summary>
        /// The removed channel's info, null when the identifier is unknown.
        /// </summary>
        public ServerChannelInfo UnRegisterServerChannel(Guid identifier)
        {
            return UnRegister(this.serverChannels, identifier);
        }

        #endregion

        #region Private Methods

        private static Guid Register<T>(Dictionary<Guid, T> channels, T info)
        {
            Guid identifier = Guid.NewGuid();
            lock (channels)
            {
                channels.Add(identifier, info);
            }

            return identifier;
        }

        private static T UnRegister<T>(Dictionary<Guid, T> channels, Guid identifier) where T : class
        {
            T info;
            lock (channels)
            {
                if (channels.TryGetValue(identifier, out info))
                {
                    channels.Remove(identifier);
                }
            }

            return info;
        }

        #endregion
    }
}
