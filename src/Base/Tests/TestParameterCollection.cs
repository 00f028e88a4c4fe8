using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EVVOLOR.Base.Tests
{
    /// <summary>
    /// Represents the test parameter collection
    /// </summary>
    [Serializable]
    public class TestParameterCollection : IList<ProductCommandParameter>
    {
        private List<ProductCommandParameter> _list;

        /// <summary>
        /// Default constructor
        /// </summary>
        public TestParameterCollection()
        {
            _list = new List<ProductCommandParameter>();
        }

        /// <summary>
        /// Gets the current enumerator
        /// </summary>
        /// <returns>List enumerator</returns>
        public IEnumerator<ProductCommandParameter> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Returns the index of item
        /// </summary>
        /// <param name="item">List item</param>
        /// <returns>Index of the item</returns>
        public int IndexOf(ProductCommandParameter item)
        {
            return _list.IndexOf(item);
        }

        /// <summary>
        /// Inserts item on the position index
        /// </summary>
        /// <param name="index">Index of the item</param>
        /// <param name="item">List item</param>
        public void Insert(int index, ProductCommandParameter item)
        {
            _list.Insert(index, item);
        }

        /// <summary>
        /// Removes the item on position index
        /// </summary>
        /// <param name="index">Position to remove index</param>
        public void RemoveAt(int index)
        {
            _list.RemoveAt(index);
        }

        /// <summary>
        /// Gets or sets product command parameter at index
        /// </summary>
        /// <param name="index">Index of the item</param>
        /// <returns>Item at the index</returns>
        public ProductCommandParameter this[int index]
        {
            get { return _list[index]; }
            set { _list[index] = value; }
        }

        /// <summary>
        /// Adds the item on the end of the collection
        /// </summary>
        /// <param name="item">List item</param>
        public void Add(ProductCommandParameter item)
        {
            _list.Add(item);
        }

        /// <summary>
        /// Clears the collection
        /// </summary>
        public void Clear()
        {
            _list.Clear();
        }

        /// <summary>
        /// Determines whether item is in collection
        /// </summary>
        /// <param name="item">Item</param>
        /// <returns>On true Collection contains the item</returns>
        public bool Contains(ProductCommandParameter item)
        {
            return _list.Contains(item);
        }

        /// <summary>
        /// Copy the collection to the array start at the index in array
        /// </summary>
        /// <param name="array">Array</param>
        /// <param name="arrayIndex">Index where to copy items in array</param>
        public void CopyTo(ProductCommandParameter[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Gets the number of elements contained in the collection
        /// </summary>
        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Collection is not readonly
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes the item from the collection
        /// </summary>
        /// <param name="item">Item</param>
        /// <returns>True on remove</returns>
        public bool Remove(ProductCommandParameter item)
        {
            return _list.Remove(item);
        }


        /// <summary>
        /// Gets the enumerator
        /// </summary>
        /// <returns>List enumerator</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Gets Int value of the parameter
        /// </summary>
        /// <param name="key">Parameter key name</param>
        /// <returns>Int value of the parameter</returns>
        public int? GetInt(string key)
        {
            // The first parameter whose name matches, ignoring case, wins; later duplicates are
            // ignored.
            var res = _list.FirstOrDefault(x =>
            {
                return string.Equals(x.Name, key, StringComparison.CurrentCultureIgnoreCase);
            });

            int r;
            // A missing parameter and an unparsable value both give null, e.g. "abc" or "2.5" for
            // GetInt.
            if ((res != null) && (int.TryParse(res.Value, out r)))
            {
                return r;
            }
            return null;

        }

        /// <summary>
        /// Gets bool value of the parameter
        /// </summary>
        /// <param name="key">Parameter key name</param>
        /// <returns>bool value of the parameter</returns>
        public bool? GetBool(string key)
        {
            var res =
_list.FirstOrDefault(x => string.Equals(x.Name, key, StringComparison.CurrentCultureIgnoreCase));

            bool r;
            // bool.TryParse takes only "True" or "False" in any case, so "1" or "yes" give null.
            if ((res != null) && (bool.TryParse(res.Value, out r)))
            {
                return r;
            }
            return null;
        }

        /// <summary>
        /// Gets string value of the parameter
        /// </summary>
        /// <param name="key">Parameter key name</param>
        /// <returns>string value of the parameter</returns>
        public string GetString(string key)
        {
            var res = _list.FirstOrDefault(x => string.Equals(x.Name, key, StringComparison.CurrentCultureIgnoreCase));

            // Null when no parameter has the name; an existing one with no text returns its own
            // Value.
            return res == null ? null : res.Value;
        }


    }
}
