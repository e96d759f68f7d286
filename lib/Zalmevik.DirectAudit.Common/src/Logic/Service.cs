using System;
using System.ComponentModel;
using System.ServiceProcess;
using Zalmevik.Cfw;

namespace Zalmevik.DirectAudit.Common.Logic
{
    /// <summary>
    /// Controls an installed Windows service.
    /// </summary>
    public class Service
    {
        /// <summary>
        /// The custom commands that, sent in this order, stop wdad (it does not accept a plain
        /// stop).
        /// </summary>
        private static readonly int[] StopSequence = { 0xff, 0x80, 200 };
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

        private readonly string m_name;

        public Service(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// Stops the service with its custom stop sequence and waits until it has stopped. A
        /// service that is not installed, or a computer without a service control manager, has
        /// nothing to stop.
        /// </summary>
        public void CustomStop()
        {
            try
            {
                using (ServiceController controller = new ServiceController(m_name))
                {
                    if (controller.Status == ServiceControllerStatus.Stopped)
                    {
                        return;
                    }
                    foreach (int command in StopSequence)
                    {
                        controller.ExecuteCommand(command);
                    }
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
                }
            }
            catch (InvalidOperationException e)
            {
                Win32Exception error = e.InnerException as Win32Exception;
                if (error == null || error.NativeErrorCode != ERROR_SERVICE_DOES_NOT_EXIST)
                {
                    throw new ZalmevikException(SafeFormat.Format("Unable to stop service {0}", m_name), e);
                }
                Log.Verbose("Service {0} is not installed", m_name);
            }
            catch (System.ServiceProcess.TimeoutException e)
            {
                throw new ZalmevikException(SafeFormat.Format("Service {0} did not stop", m_name), e);
            }
            catch (NotImplementedException)
            {
                Log.Verbose("No service control manager here; service {0} is not stopped", m_name);
            }
        }
    }
}
