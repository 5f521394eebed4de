/*
 * Holds one virtual directory's definition: its name, provider and card identifiers, a version
 * number, and two name-value sets of settings. Deriving from MarshalByRefObject lets other
 * application domains use it through a proxy. SameAs decides whether two definitions match,
 * ignoring case and the version.
 */
using System;
using System.Collections.Specialized;

using Tallanor.Plugin;

namespace GalviTro
{
    class VirtualDirectory : MarshalByRefObject, IVirtualDirectory
    {
        NameValueCollection m_VDirCfg = new NameValueCollection();
        NameValueCollection m_SafeCardCfg = new NameValueCollection();

        String m_DirName;
        String m_ProviderId;
        String m_SafeCardId;
        UInt32 m_VersionNo;

        public VirtualDirectory()
        {
        }

        public String VDirName
        {
            get { return m_DirName; }
            set { m_DirName = value; }
        }

        public String ProviderId
        {
            get { return m_ProviderId; }

            set { m_ProviderId = value; }
        }

        public String SafeCardId
        {
            get { return m_SafeCardId; }

            set { m_SafeCardId = value; }
        }

        public String GetVDirConfigValue(String ConfigName)
        {
            return m_VDirCfg[ConfigName];
        }

        public String GetSafeCardFieldValue(String ConfigName)
        {
            return m_SafeCardCfg[ConfigName];
        }

        /// <summary>
        /// Add keeps earlier values for the same name, so setting a name twice makes the getter
        /// return both values joined by a comma.
        /// </summary>
        public void SetVDirConfigValue(String name, String value)
        {
            m_VDirCfg.Add(name, value);
        }

        public void SetSafeCardFieldValue(String name, String value)
        {
            m_SafeCardCfg.Add(name, value);
        }

        public UInt32 Version
        {
            get { return m_VersionNo; }
            set { m_VersionNo = value; }
        }

        /// <summary>
        /// Compares the name, provider and card id, then the sizes of both settings sets, then each
        /// setting of this object against VDir's. Equal counts plus every key matching means the
        /// sets are the same. A key that VDir lacks gives null, which fails the comparison. Version
        /// is not compared.
        /// </summary>
        public Boolean SameAs(VirtualDirectory VDir)
        {
            if (m_DirName.Equals(VDir.VDirName, StringComparison.OrdinalIgnoreCase) == false)
                return false;

            if (m_ProviderId.Equals(VDir.ProviderId, StringComparison.OrdinalIgnoreCase) == false)
                return false;

            if (m_SafeCardId.Equals(VDir.SafeCardId, StringComparison.OrdinalIgnoreCase) == false)
                return false;

            if (m_VDirCfg.Count != VDir.m_VDirCfg.Count || m_SafeCardCfg.Count != VDir.m_SafeCardCfg.Count)
                return false;

            foreach (String key in m_VDirCfg.Keys)
            {
                String valuePm = m_VDirCfg[key];
                String valueVDir = VDir.GetVDirConfigValue(key);

                if(valuePm.Equals(valueVDir, StringComparison.OrdinalIgnoreCase) == false)
                    return false;
            }

            foreach (String key in m_SafeCardCfg.Keys)
            {
                String valuePm = m_SafeCardCfg[key];
                String valueVDir = VDir.GetSafeCardFieldValue(key);

                if (valuePm.Equals(valueVDir, StringComparison.OrdinalIgnoreCase) == false)
                    return false;
            }

            return true;
        }
    }
}
