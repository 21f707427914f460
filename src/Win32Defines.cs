/*
 * Win32 key-down message code, used to build key messages for a text box.
 */
namespace PrintFaxProcessor
{
    public static class Win32Defines
    {
        public const int WM_KEYDOWN = 0x0100;
    }
}
