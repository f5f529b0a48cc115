/*
 * Empty marker attribute, allowed only on properties, flagging auto-incremented values.
 */
using System;

namespace Solvotor.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute
    {
    }
}
