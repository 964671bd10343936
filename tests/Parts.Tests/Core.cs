using System;
using LandaRia;

namespace Parts.Tests
{
    /// <summary>
    /// The shared core, made the way the program makes it. Its constructor registers the instance
    /// and then runs the signature check, which refuses this unsigned build: the tests catch that
    /// refusal and go on behind it with the registered instance.
    /// </summary>
    public static class Core
    {
        private static readonly object s_Lock = new object();
        private static MELRADEXBase s_Core;
        public static Exception SignatureRefusal { get; private set; }

        public static MELRADEXBase Instance
        {
            get
            {
                lock (s_Lock)
                {
                    if (s_Core == null)
                    {
                        try
                        {
                            new MELRADEXBase("Image Competition Manager", MELRADEXBase.ProductIds.ICM, "1.0.0", "1.0.0");
                        }
                        catch (Exception ex)
                        {
                            SignatureRefusal = ex;
                        }
                        s_Core = MELRADEXBaseSource.cMELRADEX;
                    }
                    return s_Core;
                }
            }
        }
    }
}
