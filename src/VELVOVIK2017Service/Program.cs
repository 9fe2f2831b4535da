/*
 * Runs RecognitionUpdateClientService as the process's only Windows service.
 */
using System.ServiceProcess;

namespace VELVOVIK2017Service {
    static class Program {
        static void Main() {
            ServiceBase.Run(new ServiceBase[] { new RecognitionUpdateClientService() });
        }
    }
}
