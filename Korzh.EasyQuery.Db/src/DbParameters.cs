/*
 * Stores named string settings as an ordered list accessed by name; ConnectionString, GateClass
 * and LoginPrompt read and write fixed-name entries through the indexer.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;


namespace Korzh.EasyQuery.Db {
  public class DbParam {
    public string Name;
    public string Value;
    public DbParam() { }
  }
  public class DbParameters : System.Collections.ObjectModel.Collection<DbParam> {

    /// <summary>
    /// A missing name reads as an empty string; setting a missing name appends a new entry,
    /// otherwise the existing one is updated.
    /// </summary>
    public string this[string name] {
      get {
        DbParam param = FindByName(name);
        if (param == null) return string.Empty;
        return param.Value;
      }
      set {
        DbParam param = FindByName(name);
        if (param == null) {
          param = new DbParam();
          param.Name = name;
          Add(param);
        }
        param.Value = value;
      }
    }

    /// <summary>
    /// Case-sensitive linear search; first match or null.
    /// </summary>
    public DbParam FindByName(string name) {
      foreach (DbParam param in this) {
        if (param.Name == name) {
          return param;
        }
      }
      return null;
    }
    public string ConnectionString {
      get {
        return this["ConnectionString"];
      }
      set {
        this["ConnectionString"] = value;
      }
    }
    public string GateClass {
      get {
        return this["GateClass"];
      }
      set {
        this["GateClass"] = value;
      }
    }
    public bool LoginPrompt {
      get {
        string val = this["LoginPrompt"];
        // Missing or empty means false; text other than true or false makes bool.Parse throw.
        return val != null && val != "" ? bool.Parse(val) : false;
      }
      set {
        this["LoginPrompt"] = value.ToString();
      }
    }
  }
}
