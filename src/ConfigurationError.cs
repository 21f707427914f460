/*
 * Configuration error types that pass null for both arguments of the Error base; the account
 * variant adds nothing further.
 */
namespace PrintFaxProcessor
{
    public class ConfigurationError : Error
    {
        public ConfigurationError()
            : base(null, null)
        {
        }
    }

    public class AccountConfigurationError : ConfigurationError
    {
        public AccountConfigurationError()
            : base()
        {
        }
    }
}
