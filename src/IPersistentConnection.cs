/*
 * Contract for a connection that can drop and reconnect: it raises events on loss and return,
 * reports its state and the times of both, creates channels, and offers two ways to connect and
 * one to disconnect.
 */
using RabbitMQ.Client;
using System;

namespace RaldaNo.TDMessage.RabbitMQ
{
    public interface IPersistentConnection: IDisposable
    {
        event EventHandler OnDisconnected;
        event EventHandler OnReconnected;

        string Id { get; }

        bool IsConnected { get; }
        DateTime? DisconnectionTime { get; }
        DateTime? ConnectionTime { get; }

        IModel CreateModel();

        /// <summary>
        /// Quicker connect attempt than TryConnect; both report success.
        /// </summary>
        bool TryConnectFast();

        bool TryConnect();

        void Disconnect();
    }
}
