/*
 * Receives progress updates for an operation as an integer percentage.
 */
namespace PrintFaxProcessor
{
    public interface IOperationProgressUIProvider
    {
        void OnProgress(int percentage);
    }
}
