global using MelroliaConnectionSupervisor = RalveDor.Classes.DaqiqConnectionSupervisor;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// Watches the database connection for the main window: tells connection failures from other
    /// errors, keeps the connection state, and opens the reconnect window once when the link drops.
    /// </summary>
    public static class DaqiqConnectionSupervisor
    {
        private static Form _owner;
        private static int _reconnectOpen;

        public static DaqiqDatabaseConnectionState State { get; private set; } = DaqiqDatabaseConnectionState.Unknown;

        public static void Start(Form owner)
        {
            _owner = owner;
            State = DaqiqDatabaseConnectionState.Connected;
        }

        /// <summary>Lost or refused connections (server gone, network down, timeouts), not SQL errors.</summary>
        public static bool IsConnectionFailure(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is SocketException || e is TimeoutException) return true;
                if (e is MySqlException m && (m.Number == 1042 || m.Number == 2002 || m.Number == 2003 || m.Number == 2006 || m.Number == 2013))
                    return true;
            }
            return false;
        }

        /// <summary>For a connection failure: marks the link lost and shows the reconnect window once.</summary>
        public static bool TryHandleConnectionException(Exception ex)
        {
            if (!IsConnectionFailure(ex)) return false;
            State = DaqiqDatabaseConnectionState.Disconnected;
            Form owner = _owner;
            if (owner != null && !owner.IsDisposed && owner.IsHandleCreated && Interlocked.Exchange(ref _reconnectOpen, 1) == 0)
            {
                owner.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        using (var reconnect = new RalveDor.AppForms.Splash.FrmDatabaseReconnect())
                            reconnect.ShowDialog(owner);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _reconnectOpen, 0);
                    }
                }));
            }
            return true;
        }

        public static void SetStateReconnecting()
        {
            State = DaqiqDatabaseConnectionState.Reconnecting;
        }

        /// <summary>Drops the pooled connections opened before the outage and marks the link up.</summary>
        public static void MarkConnectedAfterPoolReset()
        {
            MySqlConnection.ClearAllPools();
            State = DaqiqDatabaseConnectionState.Connected;
        }

        public static async Task<MelroliaConnectionProbeResult> ProbeConnectionAsync(CancellationToken cancellationToken)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseAccess.Connection_String))
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    return new MelroliaConnectionProbeResult { IsConnected = true };
                }
            }
            catch (Exception ex) when (ex is MySqlException || IsConnectionFailure(ex))
            {
                return new MelroliaConnectionProbeResult { IsConnected = false, UserMessage = DescribeConnectionProblem(), Exception = ex };
            }
        }

        /// <summary>A text naming the connection problem, by its key.</summary>
        public static string DescribeConnectionProblem() => nameof(DescribeConnectionProblem);
    }
}
