using System.Collections;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The values stored under one key of a CimsData. Value reads the first value (null when
    /// there is none) and writes the whole list: null clears it, a collection gives one value
    /// per item, anything else a single value.
    /// </summary>
    [ComVisible(false)]
    public class DataValueCollection : ArrayList
    {
        public DataValueCollection()
        {
        }

        public DataValueCollection(ICollection values)
            : base(values ?? new object[0])
        {
        }

        public object Value
        {
            get { return Count > 0 ? this[0] : null; }
            set
            {
                Clear();
                if (value is ICollection && !(value is string))
                    AddRange((ICollection)value);
                else if (value != null)
                    Add(value);
            }
        }
    }
}
