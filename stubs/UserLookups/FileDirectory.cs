// Stand-in for a directory user locator of the LANDETRO.UserLookups COM library (Active Directory
// and the like): users are kept in an XML file, named by the source's connection string:
//   <users><user><id>u1</id><mail>a@x</mail><proxyAddresses>SMTP:a@x</proxyAddresses>...</user></users>
// An ExtLookup finds a user by <id>; a SimpleSearch by any of its values (legacy DN, mail, cn...).
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml;

namespace LANDETRO.UserLookups
{
    [Guid("3c7d1f0e-8a52-4b0e-9d61-5a2f4e9b7c13")]
    public class FileDirectory : IGFIDB, IGFIUserLocator
    {
        private XmlDocument _doc;

        public void Open(int flags, string config)
        {
            _doc = new XmlDocument();
            _doc.Load(config);
        }

        public void Close()
        {
            _doc = null;
        }

        public IGFIUser FindUser(SearchTypeEnum searchType, string name)
        {
            foreach (XmlElement user in _doc.DocumentElement.SelectNodes("user"))
            {
                foreach (XmlElement prop in user.ChildNodes)
                {
                    if ((searchType == SearchTypeEnum.SimpleSearch || prop.Name == "id") && String.Compare(prop.InnerText, name, true) == 0)
                        return new FileUser(user);
                }
            }
            return null;
        }
    }

    public class FileUser : IGFIUser
    {
        private XmlElement _entry;
        private Hashtable _props;

        public FileUser(XmlElement entry)
        {
            _entry = entry;
        }

        public void Open()
        {
            // a property with one value reads as a string, one with several as an object[]
            _props = new Hashtable();
            foreach (XmlElement prop in _entry.ChildNodes)
            {
                if (!_props.ContainsKey(prop.Name))
                    _props[prop.Name] = prop.InnerText;
                else if (_props[prop.Name] is string)
                    _props[prop.Name] = new object[] { _props[prop.Name], prop.InnerText };
                else
                {
                    ArrayList values = new ArrayList((object[])_props[prop.Name]);
                    values.Add(prop.InnerText);
                    _props[prop.Name] = values.ToArray();
                }
            }
        }

        public object GetProp(string name)
        {
            if (!_props.ContainsKey(name))
                throw new COMException("The directory property " + name + " was not found");
            return _props[name];
        }
    }
}
