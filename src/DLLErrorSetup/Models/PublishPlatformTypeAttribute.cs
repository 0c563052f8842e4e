/*
 * Tags a field with a fixed pair of a platform main type and a subtype, both read-only after
 * construction.
 */
using System;

namespace DLLErrorSetup.Models
{
    /// <summary>
    /// Only fields can carry it, and since AllowMultiple defaults to false, each field holds one
    /// pair.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PublishPlatformTypeAttribute : Attribute
    {
        public PublishPlatformTypes MainType { get; }
        public PublishPlatformSubTypes SubType { get; }

        public PublishPlatformTypeAttribute(PublishPlatformTypes mainType, PublishPlatformSubTypes subType)
        {
            MainType = mainType;
            SubType = subType;
        }
    }
}
