/*
 * Carries a success flag and an error message describing a failure.
 */
namespace BravaLor.Datasources.OutlookExporter.NamedPipes.Utilities
{
    class TaskResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
    }
}
