using System;

namespace MELTANO.Data.Content
{
    /// <summary>
    /// Marks a definition parameter that sits at the top level of the request, with its wire name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class OptionalParamAttribute : Attribute
    {
        public OptionalParamAttribute(string name, bool multiValue = false)
        {
            Name = name;
            MultiValue = multiValue;
        }

        public string Name { get; }

        public bool MultiValue { get; }
    }

    /// <summary>
    /// Marks a definition parameter that sits inside the request's definition object, with its wire name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ObjectOptionalParamAttribute : Attribute
    {
        public ObjectOptionalParamAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Marks a definition parameter the request cannot go without, with its wire name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class RequiredParamAttribute : Attribute
    {
        public RequiredParamAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Marks the closure handed back to the caller's callback; it is never sent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ClosureParamAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks raw JSON that takes part in the request as given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class NativeRequestParamsAttribute : Attribute
    {
    }
}

namespace MELTANO.Data.Content.Warning
{
    /// <summary>
    /// Marks a member that will be replaced, with the note saying by what.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class DeprecatedAttribute : Attribute
    {
        public DeprecatedAttribute(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
