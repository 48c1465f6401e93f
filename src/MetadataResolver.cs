namespace Runtime.Metadata
{
    internal static class MetadataResolver
    {
        /// <summary>
        /// The handle of the type with this metadata token in this assembly's own module.
        /// </summary>
        internal static System.RuntimeTypeHandle GetTypeHandle(int token)
        {
            return typeof(MetadataResolver).Module.ResolveType(token).TypeHandle;
        }
    }
}
