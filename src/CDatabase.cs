/*
 * The data file's database section: records of any type, each an element named after its class,
 * read on demand with XmlSerializer.
 */
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace TWS_Context
{
    public class CDatabase
    {
        #region Members

        [XmlAnyElement]
        public XmlElement[] Records;

        #endregion

        #region Methods

        public IQueryable<T> Queryable<T>()
        {
            return (Records ?? new XmlElement[0])
                .Where(e => e.Name == typeof(T).Name)
                .Select(e => (T)new XmlSerializer(typeof(T)).Deserialize(new XmlNodeReader(e)))
                .AsQueryable();
        }

        #endregion
    }
}
