// Stand-in for the cs_net_lib licence library: a licence server that always refuses.
// No key, setting or date makes it grant permission.
using System;

namespace cs_net_lib
{
    public class Security
    {
        private static readonly Security instance = new Security();

        public static Security GetInstance()
        {
            return instance;
        }

        public string SecretProgramNameString { get; set; }
        public string SecretVersionNumberString { get; set; }

        public bool ObtainPermission(bool showMessages)
        {
            Console.Error.WriteLine("Licence refused for " + SecretProgramNameString + " " + SecretVersionNumberString);
            return false;
        }
    }
}
