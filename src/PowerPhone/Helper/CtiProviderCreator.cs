using PowerPhoneCti;

namespace PowerPhone.Helper
{
    /// <summary>
    /// Creates the CTI provider of a phone system.
    /// </summary>
    public static class CtiProviderCreator
    {
        /// <summary>
        /// Returns the provider for the phone system's name, or null when no provider serves it
        /// </summary>
        public static ICtiProvider Create(string phoneSystem)
        {
            if (phoneSystem == "Skype/Lync")
            {
                return new LyncProvider.LyncProvider();
            }
            return null;
        }
    }
}
