using System;
using LorsaVik.Models;

namespace LorsaVik
{
    /// <summary>
    /// Holds one ICMContext made by the ICMdb for the length of a using block, and disposes it at
    /// the end of the block.
    /// </summary>
    public class ICMContextWrapper : IDisposable
    {
        public ICMContextWrapper(ICMdb ICMDb)
        {
            ICMContext = ICMDb.CreateICMContext();
        }

        public ICMContext ICMContext { get; private set; }

        public void Dispose()
        {
            ICMContext?.Dispose();
            ICMContext = null;
        }
    }
}
