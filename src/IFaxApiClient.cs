/*
 * Declares sending a fax from a file, profile lookup by credentials, cancellation, and attaching
 * or detaching a progress receiver.
 */
namespace PrintFaxProcessor
{
    public interface IFaxApiClient
    {
        void SetProgressUIProvider(IOperationProgressUIProvider opUI);
        void DetachProgressUI();
        bool SendFax(string faxNumber, string faxDataFileName);
        Profile GetProfile(string userName, string password);
        void Cancel();
    }
}
