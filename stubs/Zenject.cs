// Stand-in for Zenject, which no registry here serves: only the attribute; the start calls the injected method itself.
using System;

namespace Zenject {
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public class InjectAttribute : Attribute { }
}
