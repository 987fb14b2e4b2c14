using System.Text;
using System.Runtime.InteropServices;

namespace EvraRex
{
  /// <summary>
  /// Class accessing the .ini-file on specific values.
  /// </summary>
  public class IniFile
  {
    public string path;
    
    [DllImport("kernel32")]
    private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
    
    [DllImport("kernel32")]
    private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="INIPath">Absolute path+filename</param>
    public IniFile (string INIPath)
    {
      path = INIPath;
    }
    
    /// <summary>
    /// Write value to section and key. If key does not exist, it is created.
    /// </summary>
    /// <param name="Section"></param>
    /// <param name="Key"></param>
    /// <param name="Value"></param>
    public void IniWriteValue(string Section, string Key, string Value)
    {
      WritePrivateProfileString(Section, Key, Value, this.path);
    }

    /// <summary>
    /// Read ini-file for a specific value. Returns value at specified section and key, or
    /// empty string if section/key not found
    /// </summary>
    /// <param name="Section">Section in ini</param>
    /// <param name="Key">Key on which a value is wanted</param>
    /// <returns></returns>
    public string IniReadValue(string Section, string Key)
    {
      StringBuilder temp = new StringBuilder(255);
      GetPrivateProfileString(Section, Key, "", temp, 255, this.path);
      return temp.ToString();
    }
  }
}
