/*
 * Holds one link: href is fixed at construction; tag, time, description and name are public
 * settable fields.
 */
using System.Windows.Forms;

namespace XnaUtils
{
  public class DeliciousLink
  {
    public DeliciousLink(string p_href)
    {
      m_href = p_href;
    }

    string m_href;
    public string href
    {
      get { return m_href; }
    }

    public string m_tag;
    public string m_time;
    public string m_desc;
    public string m_name;
  }
}
