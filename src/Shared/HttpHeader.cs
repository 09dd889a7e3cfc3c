/*
 * Serializable name and value pair implementing IHttpHeader. Both properties are settable after
 * construction, and neither the constructor nor the setters check their values.
 */
using System;

namespace BelvoVik.Tac.ClientServices.Shared
{
    [Serializable]
    public class HttpHeader : IHttpHeader
    {
        private string _name;
        private string _value;

        public HttpHeader(string name, string value)
        {
            _name = name;
            _value = value;
        }
        #region IHttpHeader Members

        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        #endregion
    }
}
