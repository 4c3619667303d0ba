/*
 * Groups a member's MemberInfo, Type, field flag and converter-attribute flag into one value.
 */
using System;
using System.Reflection;

namespace LitJson
{
    internal struct PropertyMetadata
    {
        public MemberInfo Info;
        public bool IsField;
        public Type Type;
        public bool hasConverterAttribute;
    }
}
