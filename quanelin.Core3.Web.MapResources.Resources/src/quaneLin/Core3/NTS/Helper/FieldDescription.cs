/*
 * Holds one field's name, length, decimal count and .NET type, set once in the constructor and
 * exposed only through read-only properties.
 */
using System;

namespace quaneLin.Core3.NTS.Helper {
    class FieldDescription {
        private string _name;
        private Type _type;
        private int _length;
        private int _decimalCount;
        /// <summary>
        /// Arguments are stored exactly as passed, with no range or null checks, so a null Type or
        /// negative Length is kept as given.
        /// </summary>
        public FieldDescription(string Name, int Length, int DecimalCount, Type Type) {
            _name = Name;
            _length = Length;
            _decimalCount = DecimalCount;
            _type = Type;
        }
        public string Name { get { return _name; } }
        public int Length { get { return _length; } }
        public int DecimalCount { get { return _decimalCount; } }
        public Type Type { get { return _type; } }

    }
}
