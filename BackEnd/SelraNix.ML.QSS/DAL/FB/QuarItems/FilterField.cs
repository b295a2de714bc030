/*
 * Immutable holder pairing a property name with its database field and an integer type code, all
 * set once in the constructor and exposed read-only.
 */
namespace SelraNix.ML.QSS.DAL.FB.QuarItems
{
  public class FilterField
  {        
    private string m_PropertyName;
    private string m_PropertyDbField;
    private int m_PropertyType;

    public FilterField(string PropertyName, string PropertyDbField, int PropertyType)
    {
      m_PropertyName = PropertyName;
      m_PropertyDbField = PropertyDbField;
      m_PropertyType = PropertyType;
    }

    public string PropertyName { get { return m_PropertyName; } }
    public string PropertyDbField { get { return m_PropertyDbField; } }
    public int PropertyType { get { return m_PropertyType; } }    
  }
}
