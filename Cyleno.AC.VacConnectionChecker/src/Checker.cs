/*
 * Tries each semicolon-separated host on one port until a channel starts and reports running;
 * exceptions become an error message instead of propagating.
 */
using System;
using System.Linq;
using Cyleno.SPP.Utilities.Agent.ChannelCustomization;

namespace Cyleno.AC.VacConnectionChecker
{
    public class Checker
    {
        public bool TestConnection(string hostName, int port, out string errorMessage)
        {
            var result = false;
            errorMessage = string.Empty;
            // For "a;;b", "a" is tried first and "b" only if "a" fails.
            var hostNames = hostName.Split(';');
            AuthentificateChannel authentificateChannel = null;
            foreach (var currentHostName in hostNames.Where(a => !string.IsNullOrEmpty(a)))
            {
                try
                {
                    authentificateChannel = new AuthentificateChannel(currentHostName, port);
                    authentificateChannel.Start();
                    if (authentificateChannel.IsRunning)
                    {
                        result = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    result = false;
                    // Keeps only the latest failure, and is not cleared when a later host
                    // succeeds.
                    errorMessage = e.Message;
                }
                finally
                {
                    // Also runs on success, stopping the channel that was just tested.
                    authentificateChannel?.Stop();
                }
            }
            return result;
        }
    }
}
