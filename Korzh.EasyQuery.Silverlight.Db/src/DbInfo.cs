/*
 * Holds one name, set by the constructor or the property, and uses it as the object's text form.
 */
namespace Korzh.EasyQuery.Silverlight.Db
{
    public class DbInfo
    {
        private string name;

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public DbInfo(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            // A null name makes ToString return null rather than an empty string.
            return this.name;
        }
    }
}
