using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DIGA録画予約アプリ
{
    /// <summary>
    /// The contents of Setting.xml: one entry for each recorder.
    /// </summary>
    public class SettingRoot
    {
        #region フィールド

        public List<SettingData> List { get; set; } = new List<SettingData>();

        #endregion

        #region メソッド

        /// <summary>
        /// Restores each station's channel back-reference, which is not saved.
        /// </summary>
        public void SetChannel()
        {
            foreach (var data in this.List)
            {
                foreach (var channel in data.ChannelList)
                {
                    channel.SetChannel();
                }
            }
        }

        public static SettingRoot Deserialize(string file)
        {
            var xs = new XmlSerializer(typeof(SettingRoot));
            using (StreamReader streamReader = new StreamReader(file, new System.Text.UTF8Encoding(false)))
            {
                return xs.Deserialize(streamReader) as SettingRoot;
            }
        }

        #endregion
    }

    /// <summary>
    /// One recorder's settings: its name and address, the waits used while talking to it, and its
    /// channels, recording modes and drives.
    /// </summary>
    public class SettingData : IComparable
    {
        #region フィールド

        public string Name { get; set; } = string.Empty;
        public int Index { get; set; }

        /// <summary>
        /// The recorder's address. XmlSerializer cannot write a Uri, so UriText carries it.
        /// </summary>
        [XmlIgnore]
        public Uri Uri { get; set; }

        [XmlElement("Uri")]
        public string UriText
        {
            get { return (this.Uri == null) ? string.Empty : this.Uri.ToString(); }
            set { this.Uri = string.IsNullOrEmpty(value) ? null : new Uri(value); }
        }

        public string CryptoPassword { get; set; } = string.Empty;

        /// <summary>
        /// Milliseconds waited after the recorder's first busy page, after later ones, and between
        /// jobs; Trial is the most requests made while it stays busy.
        /// </summary>
        public int First { get; set; } = 3000;
        public int Second { get; set; } = 1000;
        public int Wait { get; set; } = 500;
        public int Trial { get; set; } = 3;

        public List<DigaClass.Channel> ChannelList { get; set; } = new List<DigaClass.Channel>();
        public List<DigaClass.Mode> ModeList { get; set; } = new List<DigaClass.Mode>();
        public List<DigaClass.Drive> DriveList { get; set; } = new List<DigaClass.Drive>();

        #endregion

        #region Override

        public int CompareTo(object obj)
        {
            var data = obj as SettingData;
            if (data == null) return -1;

            var value = this.Index - data.Index;
            if (value != 0) return value;

            return String.Compare(this.Name, data.Name);
        }

        #endregion
    }

    /// <summary>
    /// A broadcast region: the code that stations carry and its name.
    /// </summary>
    public class RegionData
    {
        public int Code { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
