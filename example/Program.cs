using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace brimeVan {
    /// <summary>
    /// Does SharePoint's part of starting the service: hosts brimeVan.FileConverter with the
    /// endpoint and trace listener from App.config, and runs until it is stopped.
    /// </summary>
    public class Host {
        public static void Main() {
            using (ServiceHost host = new ServiceHost(typeof(FileConverter))) {
                host.Open();
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints) {
                    Console.WriteLine("Listening on " + endpoint.Address);
                }
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
