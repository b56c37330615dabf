/*
 * Data holders for menu entries that call external methods. A MenuObject owns a list of
 * ExternalMenuMethod entries, each holding a delegate, its parameter description, a parameter
 * count and a return type.
 */
using System;
using System.Collections.Generic;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Menu
{
    public class ExternalMenuMethod
    {
        public Func<object, object[], object> Function { get; set; }
        public long Id { get; set; }
        public string ManageName { get; set; }
        public string MethodName { get; set; }
        public List<MethodParameter> Parameters { get; set; }
        public bool HasParamArray { get; set; }
        public int ParameterCount { get; set; }
        public Type ReturnType { get; set; }
    }

    public class MenuObject
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string MethodName { get; set; }
        /// <summary>
        /// Created empty in the constructor and settable only inside the class, so callers add
        /// entries to it rather than replace it.
        /// </summary>
        public List<ExternalMenuMethod> Methods { get; private set; }
        public object Value { get; set; }

        public MenuObject()
        {
            Methods = new List<ExternalMenuMethod>();
        }
    }
}
