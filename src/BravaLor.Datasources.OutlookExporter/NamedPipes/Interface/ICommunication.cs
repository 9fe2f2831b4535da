/*
 * Start and Stop form the shared lifecycle; the client contract adds SendMessage, which yields a
 * TaskResult task.
 */
namespace BravaLor.Datasources.OutlookExporter.NamedPipes.Interface
{
    interface ICommunication
    {
        void Start();
        void Stop();        
    }

    interface ICommunicationClient : ICommunication
    {
        System.Threading.Tasks.Task<Utilities.TaskResult> SendMessage(string message);
    }
}
