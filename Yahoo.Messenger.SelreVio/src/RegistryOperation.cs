/*
 * Describes registry edits as XML-serializable items and applies them to the Windows registry. A
 * settings element holds an items list of item elements, each naming a root hive, key, value name,
 * data type, value and operation. RegistryOperations reads that XML from a stream, a file or a
 * string and runs every item in order. Each item turns its exceptions into an error code, and the
 * batch reports the last failing code. Three application settings store such XML as strings.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Win32;
using Yahoo.Shared;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace Yahoo.Messenger.SelreVio
{
  [Serializable]
  public class RegistryOperation
  {
    /// <summary>
    /// Filled once by the static constructor with the entry assembly's path and folder, and used to
    /// expand %APP_PATH% and %APP_DIR% in key, value name and value.
    /// </summary>
    static string _appExe = "";
    static string _appDir = "";
    static RegistryOperation()
    {
      _appExe = Assembly.GetEntryAssembly().Location;
      _appDir = Path.GetDirectoryName(_appExe);
    }

    /// <summary>
    /// These defaults are what an item element gets when it leaves out an attribute: the HKCU hive
    /// and the Dword type.
    /// </summary>
    private string _rootKeyName = "HKCU";
    private string _keyName = string.Empty;
    private string _valueName = string.Empty;
    private RegistryDataType _dataType = RegistryDataType.Dword;
    private string _value = string.Empty;
    private RegistryOperationType _opType;

    public RegistryOperation()
    {
    }
    public RegistryOperation(RegistryOperationType opType, string keyName)
    {
      this.Operation = opType;
      this.KeyName = keyName;
    }
    public RegistryOperation(RegistryOperationType opType, string keyName, string valueName)
      : this(opType, keyName)
    {
      this.ValueName = valueName;
    }
    public RegistryOperation(RegistryOperationType opType, string keyName, string valueName, RegistryDataType dataType, string value)
      : this(opType, keyName, valueName)
    {
      this.DataType = dataType;
      this.Value = value;
    }
    [XmlAttribute("root")]
    public string RootKeyName
    {
      get { return _rootKeyName; }
      set { _rootKeyName = value; }
    }
    /// <summary>
    /// Only HKCR and HKLM are recognised; any other text, including a misspelled name, falls back
    /// to HKEY_CURRENT_USER.
    /// </summary>
    public RegistryKey RootKey
    {
      get
      {
        switch (RootKeyName)
        {
          case "HKCR":
            return Registry.ClassesRoot;
          case "HKLM":
            return Registry.LocalMachine;
        }
        return Registry.CurrentUser;
      }
    }
    [XmlAttribute("operation")]
    public RegistryOperationType Operation
    {
      get { return _opType; }
      set { _opType = value; }
    }
    /// <summary>
    /// Truncation happens on write and expansion on read, so the stored text keeps its % tokens and
    /// is cut to 1024 characters before expansion; the expanded result can be longer.
    /// </summary>
    [XmlAttribute("key")]
    public string KeyName
    {
      get { return ExpandString(_keyName); }
      set { _keyName = TruncateString(value); }
    }
    [XmlAttribute("name")]
    public string ValueName
    {
      get { return ExpandString(_valueName); }
      set { _valueName = TruncateString(value); }
    }
    [XmlAttribute("type")]
    public RegistryDataType DataType
    {
      get { return _dataType; }
      set { _dataType = value; }
    }
    [XmlAttribute("value")]
    public string Value
    {
      get { return ExpandString(_value); }
      set { _value = TruncateString(value); }
    }

    string ExpandString(string s)
    {
      return s.Replace("%APP_PATH%", _appExe).Replace("%APP_DIR%", _appDir);
    }
    /// <summary>
    /// Keeps at most 1024 characters; a 1500-character string keeps its first 1024.
    /// </summary>
    string TruncateString(string s)
    {
      if (s.Length <= 1024)
        return s;
      return s.Substring(0, 1024);
    }
    /// <summary>
    /// Applies one item to RootKey. An UnauthorizedAccessException becomes NoAccess and any other
    /// exception becomes Failed, so callers only ever receive a code.
    /// </summary>
    public RegistryOperationErrorCode Execute()
    {
      if (this.KeyName == null)
        return RegistryOperationErrorCode.Failed;

      RegistryOperationErrorCode code = RegistryOperationErrorCode.Success;
      RegistryKey key = null;
      try
      {
        switch (this.Operation)
        {
          // RegAsm ignores the root, key and value name: it loads the assembly file named by the
          // expanded Value and registers it under HKCU Software\Classes, recording its code base.
          case RegistryOperationType.RegAsm:
            MyRegServices regAsm = new MyRegServices(Registry.CurrentUser,@"Software\Classes");
            Assembly a = Assembly.LoadFrom(Value);
            if (!regAsm.RegisterAssembly(a,System.Runtime.InteropServices.AssemblyRegistrationFlags.SetCodeBase))
            {
              code = RegistryOperationErrorCode.Failed;
            }
            break;
          // CreateSubKey opens the key or creates it along with any missing parents. DataType is
          // cast directly to RegistryValueKind, so its numeric values must match that enum's.
          case RegistryOperationType.Set:
            key = this.RootKey.CreateSubKey(this.KeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (key != null)
              key.SetValue(this.ValueName, this.Value, (RegistryValueKind)this.DataType);
            break;
          // DeleteSubKeyTree throws when the key does not exist, and that is reported as Failed.
          case RegistryOperationType.RemoveKey:
            this.RootKey.DeleteSubKeyTree(this.KeyName);
            break;
          case RegistryOperationType.RemoveValue:
            // Opening with CreateSubKey means an absent key is created before the value is
            // removed. Passing false lets DeleteValue succeed when the value is already gone, and
            // an empty value name skips the delete.
            key = this.RootKey.CreateSubKey(this.KeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (key != null && !string.IsNullOrEmpty(this.ValueName))
              key.DeleteValue(this.ValueName, false);
            break;
        }
      }
      catch (System.UnauthorizedAccessException)
      {
        code = RegistryOperationErrorCode.NoAccess;
      }
      catch
      {
        code = RegistryOperationErrorCode.Failed;
      }
      finally
      {
        // Only Set and RemoveValue assign key, so only their handles are closed here.
        if (key != null)
          key.Close();
      }
      return code;
    }
  }

  public enum RegistryOperationErrorCode
  {
    Success = 0,
    NoAccess = 1,
    Failed = 2,
  }

  [Serializable]
  [XmlRoot("settings")]
  public class RegistryOperations
  {
    private List<RegistryOperation> _operations;

    public RegistryOperations()
    {
    }

    /// <summary>
    /// Returns null for a null stream or any deserialization error instead of throwing.
    /// </summary>
    public static RegistryOperations Create(System.IO.Stream stm)
    {
      if (stm == null)
        return null;

      try
      {
        XmlSerializer s = new XmlSerializer(typeof(RegistryOperations));
        return (RegistryOperations)s.Deserialize(stm);
      }
      catch
      {
        return null;
      }
    }
    /// <summary>
    /// A missing file, an unreadable file and XML that fails to deserialize all come back as
    /// Failed.
    /// </summary>
    public static RegistryOperationErrorCode ExecuteFromFile(string path)
    {
      try
      {
        using (System.IO.Stream stm = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
        {
          RegistryOperations op = Create(stm);
          if (op != null)
            return op.Execute();
        }
      }
      catch
      {
      }
      return RegistryOperationErrorCode.Failed;
    }
    /// <summary>
    /// Empty or malformed XML gives Failed; otherwise the batch result is returned.
    /// </summary>
    public static RegistryOperationErrorCode Execute(string xml)
    {
      if (!string.IsNullOrEmpty(xml))
      {
        try
        {
          XmlSerializer s = new XmlSerializer(typeof(RegistryOperations));
          RegistryOperations ops = (RegistryOperations)s.Deserialize(new System.IO.StringReader(xml));
          if (ops != null)
            return ops.Execute();
        }
        catch
        { }
      }
      return RegistryOperationErrorCode.Failed;
    }
    public void Save(System.IO.Stream stm)
    {
      XmlSerializer s = new XmlSerializer(typeof(RegistryOperations));
      s.Serialize(stm, this);
    }
    /// <summary>
    /// Created on first access, so the deserializer and callers can add items without setting the
    /// list first.
    /// </summary>
    [XmlArray("items"), XmlArrayItem("item", typeof(RegistryOperation))]
    public List<RegistryOperation> Operations
    {
      get
      {
        if (_operations == null)
        {
          _operations = new List<RegistryOperation>();
        }
        return _operations;
      }
      set { _operations = value; }
    }
    /// <summary>
    /// Runs every item even after a failure and returns the code of the last failing item. NoAccess
    /// followed by Failed gives Failed; Failed followed by Success stays Failed; an empty list
    /// gives Success.
    /// </summary>
    public RegistryOperationErrorCode Execute()
    {
      RegistryOperationErrorCode result = RegistryOperationErrorCode.Success;
      RegistryOperationErrorCode code;
      foreach (RegistryOperation op in this.Operations)
      {
        if ((code = op.Execute()) != RegistryOperationErrorCode.Success)
        {
          result = code;
        }
      }
      return result;
    }
  }

  [SettingsGroupName("registry")]
  public class RegistryOperationsSettings : ApplicationSettingsBase
  {
    [ApplicationScopedSetting]
    [DefaultSettingValue("")]
    public string StartupOperations
    {
      get { return ((string)(this["StartupOperations"])); }
      set { this["StartupOperations"] = (value); }
    }
    [ApplicationScopedSetting]
    [DefaultSettingValue("")]
    public string ShutdownOperations
    {
      get { return ((string)(this["ShutdownOperations"])); }
      set { this["ShutdownOperations"] = (value); }
    }
    [ApplicationScopedSetting]
    [DefaultSettingValue("")]
    public string GadgetInstallOperations
    {
      get { return ((string)(this["GadgetInstallOperations"])); }
      set { this["GadgetInstallOperations"] = (value); }
    }
  }
}
