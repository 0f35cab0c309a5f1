using System;

namespace Winstaller.Core
{
    public class SingleInstanceGuard : IDisposable
    {
        public SingleInstanceGuard(string productCode) { throw new NotImplementedException(); }
        public bool IsUniqueInstance { get; }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
