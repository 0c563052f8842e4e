/*
 * Marks a field with one string, exposed through a settable Value; only fields can carry it, once
 * each.
 */
using System;

namespace DLLErrorSetup.Models
{
    [AttributeUsage(AttributeTargets.Field)]
    public class PaymentSuffixAttribute:Attribute
    {
        public string Value { get; set; }

        public PaymentSuffixAttribute(string value)
        {
            Value = value;
        }
    }
}
