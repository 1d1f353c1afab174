namespace CData.Sql
{
    internal abstract class CacheItem
    {
        public const int RefreshFlag = 1;

        protected string v;
        protected string p;
        protected string atv;

        protected CacheItem(string baseName, string defaultSchema)
        {
            this.v = baseName;
            this.p = defaultSchema;
        }

        protected static string I(string name)
        {
            return name == null ? "" : name.ToUpperInvariant();
        }

        protected bool r(int flags)
        {
            return (flags & RefreshFlag) != 0;
        }
    }
}
