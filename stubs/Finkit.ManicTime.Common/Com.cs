// Stand-in for the host's COM helpers. This machine has no COM: a "running object" is a class of a
// stand-in assembly named after the ProgId's first part (e.g. type Outlook.Application in assembly
// Outlook); for any other ProgId the call fails as Windows does for an object that is not running.
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MkEUnavailable = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId)
        {
            Type type = null;
            try
            {
                type = Type.GetType(progId + ", " + progId.Split('.')[0], false);
            }
            catch (System.IO.FileNotFoundException)
            {
            }

            if (type == null)
                throw new COMException($"Operation unavailable: {progId} is not running.", MkEUnavailable);
            return Activator.CreateInstance(type);
        }
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic As(object target) => new ReflectionDynamicWrapper(target);

        public static dynamic AsDynamicWrapper(object target) => As(target);

        /// <summary>Late-bound access through reflection: members answer with the plain values they return.</summary>
        private class ReflectionDynamicWrapper : DynamicObject
        {
            private readonly object _target;

            public ReflectionDynamicWrapper(object target)
            {
                _target = target;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                var type = _target.GetType();
                var property = type.GetProperty(binder.Name);
                result = property != null ? property.GetValue(_target) : type.GetField(binder.Name)?.GetValue(_target);
                return property != null || type.GetField(binder.Name) != null;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                var method = _target.GetType().GetMethods()
                    .FirstOrDefault(m => m.Name == binder.Name && m.GetParameters().Length == args.Length);
                if (method == null)
                {
                    result = null;
                    return false;
                }

                try
                {
                    result = method.Invoke(_target, args);
                }
                catch (TargetInvocationException e)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }

                return true;
            }
        }
    }
}
