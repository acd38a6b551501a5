/*
 * Turns a service configuration XML file into a Cfg object whose dictionaries hold MCU, AMT, USB
 * and LED entries, and checks each field against fixed sets or ranges as it goes. LoadConfigEx
 * stores the first non-empty XML and XSD paths in static fields and then calls LoadConfig.
 * LoadConfig loads the document, walks the list elements under the Config root and passes each
 * entry to a per-kind parser. It then links every USB and LED entry to its MCU by id. VerifyConfig
 * and ExportConfig work on those stored paths, which stay empty until LoadConfigEx has been given
 * non-empty ones. Bad values raise ArgumentOutOfRangeException with resource-text messages, and
 * Str2Int reports any unparsable number as -1.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO.Ports;

using Evdevan.Utils;
using Res;

namespace EvdevanService
{
    //service配置xml文件内存对象 McuCfg类
    public class McuCfg
    {
        /// <summary>
        /// Key of this entry in Cfg.McuCfgDict. ParseMcuNode rejects negative or unparsable IDs,
        /// but an entry with no ID element keeps 0.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Each SerialPort or IIC child sets this in turn, so if both appear the later one in
        /// document order wins. If neither appears, it keeps the enum's default value.
        /// </summary>
        public CommType Type { get; set; }       //com类型
        public string Name { get; set; }
        public Parity Parity { get; set; }
        /// <summary>
        /// Serial and IIC entries share this field. An IIC entry without a Speed element therefore
        /// keeps 115200, even though an explicit IIC speed must be 100.
        /// </summary>
        public int Speed { get; set; } = 115200;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        /// <summary>
        /// Only the IIC Address element fills this, with no range check, so a value Str2Int cannot
        /// parse is stored as -1.
        /// </summary>
        public int Address { get; set; }

        //override方法
        public override string ToString()
        {
            string sret = string.Empty;

            sret += "Id:" + Id.ToString();
            sret += ", Type:" + Convert.ToString(Type);
            // Prints only the fields that matter for the link type. An entry of any other type
            // prints just Id and Type.
            if (Type == CommType.SerialPort)
            {
                sret += ", Name:" + Name;
                sret += ", Speed:" + Speed.ToString();               
                sret += ", DataBits:" + DataBits.ToString();
                sret += ", Parity:" + Convert.ToString(Parity);
                sret += ", StopBits:" + Convert.ToString(StopBits);
            }
            else if (Type == CommType.IIC)
            {// IIC
                // "X04" gives uppercase hex padded to at least four digits. For example, Address
                // 80 prints as "Address:0x0050".
                sret += ", Address:0x" + Address.ToString("X04");
                sret += ", Speed:" + Speed.ToString();
            }

            return sret;
        }

    }
    //service配置xml文件内存对象 AmtCfg类
    public class AmtCfg
    {
        /// <summary>
        /// Same fields and defaults as McuCfg, filled by ParseAmtNode and keyed in Cfg.AmtCfgDict.
        /// USB and LED entries look up MCUs only, never AMT entries.
        /// </summary>
        public int Id { get; set; }
        public CommType Type { get; set; }       //com类型
        public string Name { get; set; }
        public Parity Parity { get; set; }
        public int Speed { get; set; } = 115200;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        public int Address { get; set; }

        //override方法
        public override string ToString()
        {
            string sret = string.Empty;

            sret += "Id:" + Id.ToString();
            sret += ", Type:" + Convert.ToString(Type);
            // Same type-dependent output as McuCfg.ToString, used by the debug dump in LoadConfig.
            if (Type == CommType.SerialPort)
            {
                sret += ", Name:" + Name;
                sret += ", Speed:" + Speed.ToString();
                sret += ", DataBits:" + DataBits.ToString();
                sret += ", Parity:" + Convert.ToString(Parity);
                sret += ", StopBits:" + Convert.ToString(StopBits);
            }
            else if (Type == CommType.IIC)
            {// IIC
                sret += ", Address:0x" + Address.ToString("X04");
                sret += ", Speed:" + Speed.ToString();
            }

            return sret;
        }

    }
    //service配置xml文件内存对象 UsbCfg类
    public class UsbCfg
    {
        public int Id { get; set; }
        /// <summary>
        /// Id of the MCU this port depends on. Whether that MCU exists is checked only after all
        /// lists are parsed, in LoadConfig.
        /// </summary>
        public int Mcu { get; set; }
        /// <summary>
        /// Null while the node is parsed. LoadConfig sets it to the matching McuCfg after the whole
        /// document is read, and the load fails if none matches.
        /// </summary>
        public McuCfg McuCfg { get; set; }
        /// <summary>
        /// ParseUsbNode accepts only 0 to 255, so the value fits in one byte.
        /// </summary>
        public int Pin { get; set; }
        /// <summary>
        /// Stored with double quotes removed and trimmed. It is the key of
        /// Cfg.UsbCfgDictByPortChain, so two USB entries may not share it.
        /// </summary>
        public string PhysicalPath { get; set; }

        //override方法
        public override string ToString()
        {
            // Prints the MCU id but not the linked McuCfg, so the dump line stays short.
            return "Id:" + Id.ToString() + ", Mcu:" + Mcu.ToString() + ", Pin:" + Pin.ToString() + ", PhysicalPath:" + PhysicalPath;
        }
    }
    //service配置xml文件内存对象 LedCfg类
    public class LedCfg
    {
        public int Id { get; set; }
        /// <summary>
        /// Id of the controlling MCU, resolved to McuCfg by LoadConfig after parsing, as for
        /// UsbCfg.
        /// </summary>
        public int Mcu { get; set; }
        public McuCfg McuCfg { get; set; }
        /// <summary>
        /// Limited to 0 to 255 by ParseLedNode.
        /// </summary>
        public int Pin { get; set; }

        //override方法
        public override string ToString()
        {
            return "Id:" + Id.ToString() + ", Mcu:" + Mcu.ToString() + ", Pin:" + Pin.ToString();
        }
    }
    //service配置xml文件内存对象 ServiceCfg类
    public class ServiceCfg
    {	
        //成员变量
        private static readonly string TAG = "ServiceCfg";
		
		//service配置文件路径
        private static string m_sConfigFileXml = string.Empty;   //配置文件xml路径
        /// <summary>
        /// Both path fields are static, so every caller shares them. LoadConfigEx fills each one
        /// only while it is still empty.
        /// </summary>
        private static string m_sConfigFileXsd = string.Empty;   //xsd文件xml路径
		
		//常量
        private static readonly string m_oComNamePre = "COM";  //COM名字前缀
        /// <summary>
        /// Accepted serial baud rates. A Speed value outside this set, such as 14400, aborts the
        /// load.
        /// </summary>
        private static readonly HashSet<int> m_oSerialPortSpeedSet = new HashSet<int>{ 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 43000, 56000, 57600, 115200 };
        /// <summary>
        /// The only speed accepted for an IIC link.
        /// </summary>
        private static readonly HashSet<int> m_oIICSpeedSet = new HashSet<int>{ 100 };
        /// <summary>
        /// Accepted serial data-bit counts.
        /// </summary>
        private static readonly HashSet<int> m_oDataBitsSet = new HashSet<int> { 7, 8 };

        //返回service配置文件路径
        public static string GetConfigFileXml()
        {
            // Empty until LoadConfigEx has received a non-empty XML path. ExportConfig copies from
            // this path.
            return m_sConfigFileXml;
        }

        //返回service配置文件xsd路径
        public static string GetConfigFileXsd()
        {
            // Empty until LoadConfigEx has received a non-empty XSD path. VerifyConfig validates
            // against this path.
            return m_sConfigFileXsd;
        }

        //通过xsd文件检测xml文件，返回错误信息（为空表示成功）
        private static string VerifyConfigByXsd(string xmlFile, string xsdFile, string namespaceUrl = null)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "VerifyConfigByXsd enter|" + "xmlFile=" + xmlFile + "xsdFile=" + xsdFile + "namespaceUrl=" + namespaceUrl);
            }

            string sret = string.Empty;
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            // Loads the schema outside the try block, so a missing or broken XSD file throws
            // straight to VerifyConfig, which wraps it.
            settings.Schemas.Add(namespaceUrl, xsdFile);
            StringBuilder editedLogSb = new StringBuilder();
            // With a handler attached, schema errors and warnings are reported here instead of
            // thrown, so reading continues and every message is collected. Two errors give
            // "msgA|msgB".
            settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler((x, y) =>
                {
                    if (editedLogSb.Length < 1)
                    {
                        editedLogSb.AppendFormat("{0}", y.Message);
                    }
                    else
                    {
                        editedLogSb.AppendFormat("|{0}", y.Message);
                    }
                }
            );
            XmlReader reader = null;
            try
            {
                reader = XmlReader.Create(xmlFile, settings);
                // Reading the whole document is what drives validation. The loop body stays empty
                // because only the handler's side effects matter.
                while (reader.Read())
                {
                }
                reader.Close();
                reader = null;
            }
            catch (XmlException ex1)
            {
                Logger.Err(TAG, ex1.ToString());
                if (editedLogSb.Length < 1)
                {
                    editedLogSb.AppendFormat("{0}", ex1.Message);
                }
                else
                {
                    editedLogSb.AppendFormat("|{0}", ex1.Message);
                }
            }
            // The reader is still set only when reading threw, so it is closed here and any close
            // error is ignored.
            if (reader != null)
            {
                try
                {
                    reader.Close();
                }
                catch (Exception)
                { }
            }
            reader = null;

            // An empty result means the file passed. Any text holds the collected messages.
            sret = editedLogSb.ToString();

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "VerifyConfigByXsd leave|" + "sret=" + sret);
            }

            return sret;
        }

        //通过xsd文件检测xml文件，返回是否成功
        public static bool VerifyConfig(string configFileXml)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "VerifyConfig enter|" + "configFile=" + configFileXml);
            }

            bool bret = false;
            // A null or empty path skips validation and returns false. This is the only way the
            // method returns false.
            if (!string.IsNullOrEmpty(configFileXml))
            {
                string verifyMsg = string.Empty;
                try
                {
                    // Validates against the stored XSD path, not one passed by the caller, so
                    // LoadConfigEx must have run with a non-empty XSD path first.
                    verifyMsg = VerifyConfigByXsd(configFileXml, m_sConfigFileXsd);
                }
                catch (Exception ex1)
                {
                    Logger.Err(TAG, ex1.ToString());
                    // Rethrows as a plain Exception carrying only the message, so callers cannot
                    // tell file errors from schema-loading errors by type.
                    throw new Exception(ex1.Message);
                }

                // Any collected validation message becomes an exception. So for a non-empty path
                // the method either returns true or throws.
                if (!string.IsNullOrEmpty(verifyMsg))
                {
                    throw new Exception(verifyMsg);
                }

                bret = string.IsNullOrEmpty(verifyMsg);
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "VerifyConfig leave|" + "bret=" + bret.ToString());
            }

            return bret;
        }
        //导出配置文件
        public static bool ExportConfig(string configFileXml)    //configFileXml为需要导出的目的文件路径
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ExportConfig enter|" + "configFile=" + configFileXml);
            }

            bool bret = false;
            // A null or empty destination returns false without copying.
            if (!string.IsNullOrEmpty(configFileXml))
            {
                try
                {
                    // Copies from the stored path without overwrite, so an existing destination
                    // file makes File.Copy throw. That error reaches the caller as a plain
                    // Exception.
                    File.Copy(m_sConfigFileXml, configFileXml);
                    bret = true;
                }
                catch (Exception ex1)
                {
                    Logger.Err(TAG, ex1.ToString());
                    throw new Exception(ex1.Message);
                }
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ExportConfig leave|" + "bret=" + bret.ToString());
            }

            return bret;
        }
		
		//加载Config，configFileXml为配置文件xml路径，configFileXsd为xsd文件xml路径。返回配置对象，失败时为null
        public static Cfg LoadConfigEx(string configFileXml, string configFileXsd)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "LoadConfig enter|" + "configFileXml=" + configFileXml + "configFileXsd=" + configFileXsd);
            }
            Cfg oret = null;

            // Only the first non-empty path is stored. If a.xml was loaded first and b.xml later,
            // this call parses b.xml, but ExportConfig still copies a.xml.
            if (string.IsNullOrEmpty(m_sConfigFileXml) && !string.IsNullOrEmpty(configFileXml))
            {
                m_sConfigFileXml = configFileXml;
            }
            if (string.IsNullOrEmpty(m_sConfigFileXsd) && !string.IsNullOrEmpty(configFileXsd))
            {
                m_sConfigFileXsd = configFileXsd;
            }

            // Parsing always uses the paths passed to this call, whatever the stored fields hold.
            oret = LoadConfig(configFileXml, configFileXsd);

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "LoadConfig leave|" + "oret=" + oret);
            }

            return oret;
        }

        //加载Config，configFileXml为配置文件xml路径，configFileXsd为xsd文件xml路径。返回配置对象，失败时为null
        public static Cfg LoadConfig(string configFileXml, string configFileXsd)
        {
            // configFileXsd is only logged here. No schema check runs while loading, so callers
            // wanting validation call VerifyConfig separately.
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "LoadConfig enter|" + "configFileXml=" + configFileXml + "configFileXsd=" + configFileXsd);
            }
            Cfg ocfg = null;
			
            //读取配置xml文件
            XmlDocument doc = null;
            XmlReader reader = null;
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // Comment nodes are left out of the loaded tree, so the name-based loops below
                // never meet them.
                settings.IgnoreComments = true;  // 忽略文档里面的注释  
                XmlDocument readDoc = new XmlDocument();
                reader = XmlReader.Create(configFileXml, settings);
                readDoc.Load(reader);
                reader.Close();
                reader = null;
                doc = readDoc;
            }
            catch (Exception ex1)
            {
                // A missing file or malformed XML is only logged. doc stays null, and the method
                // returns null instead of throwing.
                Logger.Err(TAG, ex1.ToString());
            }
            // Set only when Load threw after the reader was created. The reader is closed quietly
            // so the file handle is released.
            if (reader != null)
            {
                try
                {
                    reader.Close();
                }
                catch (Exception)
                {}
            }
            reader = null;

            //解析service配置文件xml
            if (doc != null)
            {
                try
                {
                    Cfg cfg = new Cfg();
                    // The XPath "Config" is case-sensitive and matches only a root element named
                    // exactly that. If it is absent, ChildNodes is read on null, and the
                    // NullReferenceException is caught below, logged, and the result is null.
                    foreach (XmlNode xmlNode1 in doc.SelectSingleNode("Config").ChildNodes)
                    {
                        // List names are matched ignoring case. Unknown elements are skipped, and
                        // repeated lists of the same kind all add to the same cfg.
                        if ("MCUList".Equals(xmlNode1.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            foreach (XmlNode xmlNode2 in xmlNode1)
                            {
                                if ("MCU".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    ParseMcuNode(cfg, xmlNode2);
                                }
                            }
                        }
                        else if ("AMTList".Equals(xmlNode1.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            foreach (XmlNode xmlNode2 in xmlNode1)
                            {
                                if ("AMT".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    ParseAmtNode(cfg, xmlNode2);
                                }
                            }
                        }
                        else if ("USBList".Equals(xmlNode1.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            foreach (XmlNode xmlNode2 in xmlNode1)
                            {
                                if ("USB".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    ParseUsbNode(cfg, xmlNode2);
                                }
                            }
                        }
                        else if ("LEDList".Equals(xmlNode1.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            foreach (XmlNode xmlNode2 in xmlNode1)
                            {
                                if ("LED".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    ParseLedNode(cfg, xmlNode2);
                                }
                            }
                        }
                    }

                    //解析usb端口依赖的MCU配置对象
                    foreach (UsbCfg uCfg in cfg.UsbCfgDictById.Values)
                    {
                        McuCfg mcuCfg = cfg.GetMcuCfg(uCfg.Mcu);
                        if (mcuCfg != null)
                        {
                            uCfg.McuCfg = mcuCfg;
                        }
                        else
                        {
                            // A reference to an MCU id absent from McuCfgDict fails the whole load
                            // with an exception, not a null result.
                            throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Find, string.Format(Res.Res.ExceptionMessage_Find_NoFindMcu, uCfg.Mcu));
                        }
                    }
                    //解析LED端口依赖的MCU配置对象
                    foreach (LedCfg lCfg in cfg.LedCfgDict.Values)
                    {
                        McuCfg mcuCfg = cfg.GetMcuCfg(lCfg.Mcu);
                        if (mcuCfg != null)
                        {
                            lCfg.McuCfg = mcuCfg;
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Find, string.Format(Res.Res.ExceptionMessage_Find_NoFindMcu, lCfg.Mcu));
                        }
                    }
                    // Assigned only after parsing and linking both succeed, so a half-built Cfg is
                    // never returned.
                    ocfg = cfg;
                }
                catch (ArgumentOutOfRangeException ex1)
                {
                    Logger.Err(TAG, ex1.ToString());
                    throw ex1;
                }
                catch (Exception ex1)
                {
                    Logger.Err(TAG, ex1.ToString());
                }
            }

            if (Logger.DBG)
            {
                if (ocfg != null)
                {
                    // Debug-only dump of every parsed entry through the ToString overrides.
                    foreach (McuCfg mcu in ocfg.McuCfgDict.Values)
                    {
                        Logger.Dbg(TAG, "LoadConfig dump|" + "McuCfg={" + mcu + "}");
                    }
                    foreach (AmtCfg amt in ocfg.AmtCfgDict.Values)
                    {
                        Logger.Dbg(TAG, "LoadConfig dump|" + "AmtCfg={" + amt + "}");
                    }
                    foreach (UsbCfg usb in ocfg.UsbCfgDictById.Values)
                    {
                        Logger.Dbg(TAG, "LoadConfig dump|" + "UsbCfg={" + usb + "}");
                    }
                    foreach (LedCfg led in ocfg.LedCfgDict.Values)
                    {
                        Logger.Dbg(TAG, "LoadConfig dump|" + "LedCfg={" + led + "}");
                    }
                }
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "LoadConfig leave|" + "oret=" + ocfg);
            }

            return ocfg;
        }
		
		
        //解析mcu节点
        private static void ParseMcuNode(Cfg cfg, XmlNode mcuNode)
        {
            // Starts from McuCfg's defaults (115200, 8 data bits, one stop bit), so elements
            // missing from the node keep those values.
            McuCfg mcu = new McuCfg();
            // Children are handled in document order. If an element repeats, the later value
            // replaces the earlier one.
            foreach (XmlNode xmlNode2 in mcuNode)
            {
                if ("ID".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    int iTemp = Str2Int(xmlNode2.InnerText);
                    // Str2Int returns -1 on failure, so this single test rejects both negative and
                    // unparsable text. "0x10" gives 16 and is accepted, while "abc" gives -1 and
                    // throws.
                    if (iTemp > -1)
                    {
                        mcu.Id = iTemp;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_ID, string.Format(Res.Res.ExceptionMessage_ID_Error, xmlNode2.InnerText));
                    }
                }
                else if ("SerialPort".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    mcu.Type = CommType.SerialPort;
                    foreach (XmlNode xmlNode3 in xmlNode2)
                    {
                        if ("Name".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            string sTemp = xmlNode3.InnerText;
                            if (!string.IsNullOrEmpty(sTemp))
                            {
                                // Uppercasing lets "com3" pass IsValidComName and be stored as
                                // "COM3".
                                sTemp = sTemp.ToUpper();
                                if (IsValidComName(sTemp))
                                {
                                    mcu.Name = sTemp;
                                }
                                else
                                {
                                    throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Name, string.Format(Res.Res.ExceptionMessage_Name_Error, xmlNode3.InnerText));
                                }
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Name, string.Format(Res.Res.ExceptionMessage_Name_Error, xmlNode3.InnerText));
                            }
                        }
                        else if ("Speed".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            int iTemp = Str2Int(xmlNode3.InnerText);
                            // For example, 9600 is in the set and is stored, while 14400 throws
                            // with the original text in the message.
                            if (m_oSerialPortSpeedSet.Contains(iTemp))
                            {
                                mcu.Speed = iTemp;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Speed, string.Format(Res.Res.ExceptionMessage_Speed_Error, xmlNode3.InnerText));
                            }
                        }
                        else if ("DataBits".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            int iTemp = Str2Int(xmlNode3.InnerText);
                            if (m_oDataBitsSet.Contains(iTemp))
                            {
                                mcu.DataBits = iTemp;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_DataBits, string.Format(Res.Res.ExceptionMessage_DataBits_Error, xmlNode3.InnerText));
                            }
                        }
                        else if ("StopBits".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            int iTemp = Str2Int(xmlNode3.InnerText);
                            // File codes map 0 to None, 1 to One, 2 to Two and 3 to OnePointFive.
                            // This order is specific to this config, so a maintainer cannot assume
                            // it matches the StopBits enum.
                            if (iTemp == 0)
                            {
                                mcu.StopBits = StopBits.None;
                            }
                            else if (iTemp == 1)
                            {
                                mcu.StopBits = StopBits.One;
                            }
                            else if (iTemp == 2)
                            {
                                mcu.StopBits = StopBits.Two;
                            }
                            else if (iTemp == 3)
                            {
                                mcu.StopBits = StopBits.OnePointFive;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_StopBits, string.Format(Res.Res.ExceptionMessage_StopBits_Error, xmlNode3.InnerText));
                            }
                        }
                        else if ("CheckBits".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // CheckBits sets the parity: 0 None, 1 Odd, 2 Even, 3 Mark, 4 Space.
                            // Any other value aborts the load.
                            int iTemp = Str2Int(xmlNode3.InnerText);
                            if (iTemp == 0)
                            {
                                mcu.Parity = Parity.None;
                            }
                            else if (iTemp == 1)
                            {
                                mcu.Parity = Parity.Odd;
                            }
                            else if (iTemp == 2)
                            {
                                mcu.Parity = Parity.Even;
                            }
                            else if (iTemp == 3)
                            {
                                mcu.Parity = Parity.Mark;
                            }
                            else if (iTemp == 4)
                            {
                                mcu.Parity = Parity.Space;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Parity, string.Format(Res.Res.ExceptionMessage_Parity_Error, xmlNode3.InnerText));
                            }
                        }
                    }
                }
                else if ("IIC".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    mcu.Type = CommType.IIC;
                    foreach (XmlNode xmlNode3 in xmlNode2)
                    {
                        if ("Address".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // The address is accepted as given. "0x50" parses as 80, and text that
                            // cannot be parsed stores -1.
                            mcu.Address = Str2Int(xmlNode3.InnerText);
                        }
                        else if ("Speed".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            int iTemp = Str2Int(xmlNode3.InnerText);
                            // Only 100 passes for IIC. Any other value, including serial rates
                            // like 9600, throws.
                            if (m_oIICSpeedSet.Contains(iTemp))
                            {
                                mcu.Speed = iTemp;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Speed, string.Format(Res.Res.ExceptionMessage_Speed_Error, xmlNode3.InnerText));
                            }
                        }
                    }
                }
            }

            // Checked once the whole node is read. Two MCU nodes without an ID element both get Id
            // 0 and collide here.
            if (cfg.McuCfgDict.ContainsKey(mcu.Id))
            {
                Logger.Err(TAG, "ParseMcuNode error|" + "find dup McuCfg, id=" + mcu.Id);
                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Repeated, string.Format(Res.Res.ExceptionMessage_Repeated_FindMcu, mcu.Id));
            }
            else
            {
                cfg.McuCfgDict.Add(mcu.Id, mcu);
            }
        }

        //解析amt节点
        private static void ParseAmtNode(Cfg cfg, XmlNode amtNode)
        {
            // Same element names, checks and defaults as ParseMcuNode, applied to AmtCfg.
            AmtCfg amt = new AmtCfg();
            foreach (XmlNode xmlNode2 in amtNode)
            {
                if ("ID".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    int iTemp = Str2Int(xmlNode2.InnerText);
                    if (iTemp > -1)
                    {
                        amt.Id = iTemp;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_ID, string.Format(Res.Res.ExceptionMessage_ID_Error, xmlNode2.InnerText));
                    }
                }
                else if ("SerialPort".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    amt.Type = CommType.SerialPort;
                    foreach (XmlNode xmlNode3 in xmlNode2)
                    {
                        if ("Name".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            string sTemp = xmlNode3.InnerText;
                            if (!string.IsNullOrEmpty(sTemp))
                            {
                                sTemp = sTemp.ToUpper();
                                if (IsValidComName(sTemp))
                                {
                                    amt.Name = sTemp;
                                }
                                else
                                {
                                    throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Name, string.Format(Res.Res.ExceptionMessage_Name_Error, xmlNode3.InnerText));
                                }
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Name, string.Format(Res.Res.ExceptionMessage_Name_Error, xmlNode3.InnerText));
                            }
                        }
                        else if ("Speed".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            int iTemp = Str2Int(xmlNode3.InnerText);
                            if (m_oSerialPortSpeedSet.Contains(iTemp))
                            {
                                amt.Speed = iTemp;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Speed, string.Format(Res.Res.ExceptionMessage_Speed_Error, xmlNode3.InnerText));
                            }
                        }
                        else if ("DataBits".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            int iTemp = Str2Int(xmlNode3.InnerText);
                            if (m_oDataBitsSet.Contains(iTemp))
                            {
                                amt.DataBits = iTemp;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_DataBits, string.Format(Res.Res.ExceptionMessage_DataBits_Error, xmlNode3.InnerText));
                            }
                        }
                        else if ("StopBits".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            int iTemp = Str2Int(xmlNode3.InnerText);
                            if (iTemp == 0)
                            {
                                amt.StopBits = StopBits.None;
                            }
                            else if (iTemp == 1)
                            {
                                amt.StopBits = StopBits.One;
                            }
                            else if (iTemp == 2)
                            {
                                amt.StopBits = StopBits.Two;
                            }
                            else if (iTemp == 3)
                            {
                                amt.StopBits = StopBits.OnePointFive;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_StopBits, string.Format(Res.Res.ExceptionMessage_StopBits_Error, xmlNode3.InnerText));
                            }
                        }
                        else if ("CheckBits".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            int iTemp = Str2Int(xmlNode3.InnerText);
                            if (iTemp == 0)
                            {
                                amt.Parity = Parity.None;
                            }
                            else if (iTemp == 1)
                            {
                                amt.Parity = Parity.Odd;
                            }
                            else if (iTemp == 2)
                            {
                                amt.Parity = Parity.Even;
                            }
                            else if (iTemp == 3)
                            {
                                amt.Parity = Parity.Mark;
                            }
                            else if (iTemp == 4)
                            {
                                amt.Parity = Parity.Space;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Parity, string.Format(Res.Res.ExceptionMessage_Parity_Error, xmlNode3.InnerText));
                            }
                        }
                    }
                }
                else if ("IIC".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    amt.Type = CommType.IIC;
                    foreach (XmlNode xmlNode3 in xmlNode2)
                    {
                        if ("Address".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            amt.Address = Str2Int(xmlNode3.InnerText);
                        }
                        else if ("Speed".Equals(xmlNode3.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            int iTemp = Str2Int(xmlNode3.InnerText);
                            if (m_oIICSpeedSet.Contains(iTemp))
                            {
                                amt.Speed = iTemp;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Speed, string.Format(Res.Res.ExceptionMessage_Speed_Error, xmlNode3.InnerText));
                            }
                        }
                    }
                }
            }

            // AMT ids are checked only against other AMT entries, so an AMT and an MCU may share
            // an id.
            if (cfg.AmtCfgDict.ContainsKey(amt.Id))
            {
                Logger.Err(TAG, "ParseAmtNode error|" + "find dup AmtCfg, id=" + amt.Id);
                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Repeated, string.Format(Res.Res.ExceptionMessage_Repeated_FindAmt, amt.Id));
            }
            else
            {
                cfg.AmtCfgDict.Add(amt.Id, amt);
            }
        }

        //解析usb节点
        private static void ParseUsbNode(Cfg cfg, XmlNode usbNode)
        {
            // UsbCfg has no defaults. A missing MCU or PIN element leaves 0, and a missing
            // PhysicalPath leaves null.
            UsbCfg usb = new UsbCfg();
            foreach (XmlNode xmlNode2 in usbNode)
            {
                if ("ID".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    int iTemp = Str2Int(xmlNode2.InnerText);
                    if (iTemp > -1)
                    {
                        usb.Id = iTemp;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_ID, string.Format(Res.Res.ExceptionMessage_ID_Error, xmlNode2.InnerText));
                    }
                }
                else if ("MCU".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Only non-negativity is checked here. LoadConfig later fails the load if no
                    // MCU has this id.
                    int iTemp = Str2Int(xmlNode2.InnerText);
                    if (iTemp > -1)
                    {
                        usb.Mcu = iTemp;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_MCU, string.Format(Res.Res.ExceptionMessage_MCU_Error, xmlNode2.InnerText));
                    }
                }
                else if ("PIN".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    int iTemp = Str2Int(xmlNode2.InnerText);
                    // Range 0 to 255. For example, "255" passes while "256" or "-1" throws.
                    if (iTemp > -1 && iTemp < 256)
                    {
                        usb.Pin = iTemp;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_PIN, string.Format(Res.Res.ExceptionMessage_PIN_Error, xmlNode2.InnerText));
                    }
                }
                else if ("PhysicalPath".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Quotes are removed before trimming. For example, ` "1-2.3" ` becomes
                    // "1-2.3". A value that ends up empty throws with the original text.
                    usb.PhysicalPath = xmlNode2.InnerText;
                    if (string.IsNullOrEmpty(usb.PhysicalPath))
                    {
                        usb.PhysicalPath = string.Empty;
                    }
                    else
                    {
                        usb.PhysicalPath = usb.PhysicalPath.Replace("\"", "");
                    }
                    usb.PhysicalPath = usb.PhysicalPath.Trim();
                    if (string.IsNullOrEmpty(usb.PhysicalPath))
                    {
                        throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_PhysicalPath, string.Format(Res.Res.ExceptionMessage_PhysicalPath_Error, xmlNode2.InnerText));
                    }
                }
            }

            // Id uniqueness is checked and the entry added before the path check. If the path then
            // duplicates, the exception aborts the whole load, so this half-registered entry is
            // never returned.
            if (cfg.UsbCfgDictById.ContainsKey(usb.Id))
            {
                Logger.Err(TAG, "ParseUsbNode error|" + "find dup UsbCfg, id=" + usb.Id);
                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Repeated, string.Format(Res.Res.ExceptionMessage_Repeated_FindUsb, usb.Id));
            }
            else
            {
                cfg.UsbCfgDictById.Add(usb.Id, usb);
            }
            // The cleaned path must be unique across USB entries because it is the second lookup
            // key.
            if (cfg.UsbCfgDictByPortChain.ContainsKey(usb.PhysicalPath))
            {
                Logger.Err(TAG, "ParseUsbNode error|" + "find dup USB PhysicalPath, PhysicalPath=" + usb.PhysicalPath);
                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Repeated, string.Format(Res.Res.ExceptionMessage_Repeated_FindUsbPhysicalPath, usb.PhysicalPath));
            }
            else
            {
                cfg.UsbCfgDictByPortChain.Add(usb.PhysicalPath, usb);
            }
        }

        //解析led节点
        private static void ParseLedNode(Cfg cfg, XmlNode ledNode)
        {
            // Same ID, MCU and PIN rules as ParseUsbNode, without a physical path.
            LedCfg led = new LedCfg();
            foreach (XmlNode xmlNode2 in ledNode)
            {
                if ("ID".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    int iTemp = Str2Int(xmlNode2.InnerText);
                    if (iTemp > -1)
                    {
                        led.Id = iTemp;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_ID, string.Format(Res.Res.ExceptionMessage_ID_Error, xmlNode2.InnerText));
                    }
                }
                else if ("MCU".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    int iTemp = Str2Int(xmlNode2.InnerText);
                    if (iTemp > -1)
                    {
                        led.Mcu = iTemp;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_MCU, string.Format(Res.Res.ExceptionMessage_MCU_Error, xmlNode2.InnerText));
                    }
                }
                else if ("PIN".Equals(xmlNode2.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    int iTemp = Str2Int(xmlNode2.InnerText);
                    if (iTemp > -1 && iTemp < 256)
                    {
                        led.Pin = iTemp;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_PIN, string.Format(Res.Res.ExceptionMessage_PIN_Error, xmlNode2.InnerText));
                    }
                }
            }

            // Two LED nodes lacking an ID element both get Id 0 and collide here.
            if (cfg.LedCfgDict.ContainsKey(led.Id))
            {
                Logger.Err(TAG, "ParseLedNode error|" + "find dup LedCfg, id=" + led.Id);
                throw new ArgumentOutOfRangeException(Res.Res.ExceptionParamName_Repeated, string.Format(Res.Res.ExceptionMessage_Repeated_FindLed, led.Id));
            }
            else
            {
                cfg.LedCfgDict.Add(led.Id, led);
            }
        }


        /// <summary>
        /// True only for "COM" followed by a number above 0 after trimming, such as "COM3". "COM0",
        /// "COM" and "COMX" give 0 or -1 from Str2Int and so fail. The caller has already
        /// uppercased the name, so the prefix check needs no case handling.
        /// </summary>
        private static bool IsValidComName(string name)
        {
            bool bret = false;

            // Trimming applies only to this check. The caller stores its own untrimmed string.
            name = name.Trim();
            if (name.StartsWith(m_oComNamePre))
            {
                bret = Str2Int(name.Substring(m_oComNamePre.Length)) > 0;
            }

            return bret;
        }

        //string转int，十六进制数要加0x前缀
        private static int Str2Int(string str)
        {
            // -1 marks failure, and callers rely on that by treating any negative result as
            // invalid.
            int iret = -1;
            try
            {
                // A "0x" prefix in any case selects base 16, and Convert.ToInt32 accepts that
                // prefix in base 16. "0x1F" gives 31, while "42" gives 42. In base 16 the result
                // is two's complement, so "0xFFFFFFFF" yields -1 and is rejected too.
                int fromBase = str.ToLower().StartsWith("0x") ? 16 : 10;
                // Null input, bad digits or overflow (such as "99999999999") throw inside the try
                // and leave -1.
                iret = Convert.ToInt32(str, fromBase);
            }
            catch (Exception)
            {}

            return iret;
        }
    }
}
