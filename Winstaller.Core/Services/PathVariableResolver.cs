using System;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    public class PathVariableResolver : IPathVariableResolver
    {
        public void SetVariable(string name, string value) { throw new NotImplementedException(); }
        public string Resolve(string text) { throw new NotImplementedException(); }
    }
}
