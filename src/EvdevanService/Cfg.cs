/*
 * Holds configuration entries in five dictionaries keyed by integer id, with USB entries also
 * keyed by a port-chain string. Each getter checks the key first and returns null for a missing
 * entry rather than throwing. ClearConfig empties every dictionary at once.
 */
using System;
using System.Collections.Generic;

namespace EvdevanService
{
    public class Cfg
    {
        public Dictionary<int, McuCfg> McuCfgDict { get; } = new Dictionary<int, McuCfg>();
        public Dictionary<int, AmtCfg> AmtCfgDict { get; } = new Dictionary<int, AmtCfg>();
        public Dictionary<int, UsbCfg> UsbCfgDictById { get; } = new Dictionary<int, UsbCfg>();
        /// <summary>
        /// USB entries have two indexes; lookups by id and by port chain agree only if whoever
        /// fills the dictionaries adds each entry to both.
        /// </summary>
        public Dictionary<String, UsbCfg> UsbCfgDictByPortChain { get; } = new Dictionary<string, UsbCfg>();
        public Dictionary<int, LedCfg> LedCfgDict { get; } = new Dictionary<int, LedCfg>();

        public McuCfg GetMcuCfg(int id)
        {
            if (!McuCfgDict.ContainsKey(id))
            {
                return null;
            }
            return McuCfgDict[id];
        }

        public AmtCfg GetAmtCfg(int id)
        {
            if (!AmtCfgDict.ContainsKey(id))
            {
                return null;
            }
            return AmtCfgDict[id];
        }

        public UsbCfg GetUsbCfg(int id)
        {
            if (!UsbCfgDictById.ContainsKey(id))
            {
                return null;
            }
            return UsbCfgDictById[id];
        }

        /// <summary>
        /// A null portChain makes the dictionary's ContainsKey throw ArgumentNullException instead
        /// of returning null.
        /// </summary>
        public UsbCfg GetUsbCfg(string portChain)
        {
            if (!UsbCfgDictByPortChain.ContainsKey(portChain))
            {
                return null;
            }
            return UsbCfgDictByPortChain[portChain];
        }

        public LedCfg GetLedCfg(int id)
        {
            if (!LedCfgDict.ContainsKey(id))
            {
                return null;
            }
            return LedCfgDict[id];
        }

        /// <summary>
        /// Both USB maps are cleared together so neither keeps entries the other has lost.
        /// </summary>
        public void ClearConfig()
        {
            McuCfgDict.Clear();
            AmtCfgDict.Clear();
            UsbCfgDictById.Clear();
            UsbCfgDictByPortChain.Clear();
            LedCfgDict.Clear();
        }
    }
}
