/*
 * Enums for registry operations and value types that XmlSerializer maps to and from the XmlEnum
 * strings below.
 */
using System;
using System.Xml.Serialization;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// The XML text differs from the member name, e.g. Set serializes as modify and RemoveKey as
    /// remove key.
    /// </summary>
    public enum RegistryOperationType
    {
        [XmlEnum("modify")]
        Set,
        [XmlEnum("remove value")]
        RemoveValue,
        [XmlEnum("remove key")]
        RemoveKey,
        //new additions for persisting dll registrations
        [XmlEnum("regasm")]
        RegAsm
    }

    /// <summary>
    /// Numbers equal the Windows REG_ type codes, so a cast yields the code; declaration order is
    /// not numeric order.
    /// </summary>
    public enum RegistryDataType
    {
        [XmlEnum("REG_BINARY")]
        Binary = 3, //REG_BINARY
        [XmlEnum("REG_DWORD")]
        Dword = 4, //REG_DWORD 
        [XmlEnum("REG_EXPAND_SZ")]
        ExpandString = 2, //REG_EXPAND_SZ
        [XmlEnum("REG_MULTI_SZ")]
        MultiString = 7, //REG_MULTI_SZ
        [XmlEnum("REG_QWORD")]
        QWord = 11, //REG_QWORD
        [XmlEnum("REG_SZ")]
        String = 1, //REG_SZ 
        [XmlEnum("REG_NONE")]
        Unknown = 0 //REG_NONE
    }
}
