/*
 * Attribute usable on any code element, holding one constructor-supplied string in readonly Name.
 */
using System;

namespace quaneLin.Core3.Data.DbHelpers
{
    [AttributeUsage(AttributeTargets.All)]
    public class ColumnAttribute : Attribute
    {
        public readonly string Name;
        public ColumnAttribute(string name) { Name = name; }
    }
}
