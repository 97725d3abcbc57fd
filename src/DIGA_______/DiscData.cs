/*
 * Holds one disc's metadata and its list of RecordData, and reads and writes it as UTF-8 XML
 * through one shared XmlSerializer. Deserialize stamps the source path into FilePath, and
 * ClassPath later builds a tree-style path from that path and Class1–3. The picture comes either
 * from a thumbnail of ImagePath or from the Base64 text, depending on Embedded. DoWork,
 * GetDiscList and DoWorkAsync load every *.xml under a directory and skip files that fail to load.
 * CompareTo gives a full field-by-field ordering, while Equals and GetHashCode look only at Title.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Threading.Tasks;

namespace DIGA録画予約アプリ
{
  public class DiscData : IComparable
  {
    #region Declaration

    /// <summary>
    /// Marks a date as unset; GetStartDate and GetEndDate also return it when no usable record date
    /// exists.
    /// </summary>
    [XmlIgnore]
    public static DateTime InitDate = new DateTime(2000, 1, 1);

    /// <summary>
    /// The bounds are read from a throwaway DateTimePicker so that dates are checked against the
    /// range the picker control accepts.
    /// </summary>
    [XmlIgnore]
    public static DateTime MinDate = new DateTimePicker().MinDate;

    [XmlIgnore]
    public static DateTime MaxDate = new DateTimePicker().MaxDate;

    /// <summary>
    /// Kept out of the XML; GetBinding fills it and SetBinding walks it.
    /// </summary>
    [XmlIgnore]
    public List<Binding> BindingList = new List<Binding>();

    #endregion

    #region Properties

    [XmlIgnore]
    public string ClassPath
    {
      get
      {
        var n = "-NoClass-";
        // Example: Class1 "A", Class2 empty, Class3 "C" and FilePath "x\d.xml" give
        // "[DiscList]\@A\@-NoClass-\@C\d.xml". When all three classes are empty the result is just
        // "[DiscList]\d.xml".
        var path = "[DiscList]";
        // イレギュラーな場合は、全クラス名有りのパスを返す。
        if (!string.IsNullOrEmpty(this.Class1) || !string.IsNullOrEmpty(this.Class2) || !string.IsNullOrEmpty(this.Class3))
        {
          path = Path.Combine(path, string.Format("@{0}", string.IsNullOrEmpty(this.Class1) ? n : this.Class1));
          // A deeper level is added only when it or a level below it is set, so empty trailing
          // classes add no segment.
          if (!string.IsNullOrEmpty(this.Class2) || !string.IsNullOrEmpty(this.Class3))
          {
            path = Path.Combine(path, string.Format("@{0}", string.IsNullOrEmpty(this.Class2) ? n : this.Class2));
            if (!string.IsNullOrEmpty(this.Class3))
            {
              path = Path.Combine(path, string.Format("@{0}", this.Class3));
            }
          }
        }
        var name = Path.GetFileName(this.FilePath);
        path = Path.Combine(path, name);
        return path;
      }
    }

    [XmlIgnore]
    public string FilePath { get; set; } = string.Empty;

    // データ
    public string Title { get; set; } = string.Empty;
    public DateTime Start { get; set; } = InitDate;
    public DateTime End { get; set; } = InitDate;
    public DateTime Date { get; set; } = InitDate;
    public string Class1 { get; set; } = string.Empty;
    public string Class2 { get; set; } = string.Empty;
    public string Class3 { get; set; } = string.Empty;
    public string Remarks { get; set; } = "備考：";
    public string ImagePath { get; set; } = string.Empty;
    public string File1 { get; set; } = string.Empty;
    public string File2 { get; set; } = string.Empty;
    public string File3 { get; set; } = string.Empty;
    public List<RecordData> Records { get; set; } = new List<RecordData>();

    public bool Embedded { get; set; }
    public string Base64 { get; set; } = string.Empty;

    public int Count { get; set; }

    [XmlIgnore]
    public Image Image
    {
      get
      {
        if (!this.Embedded)
        {
          return this.ImageFromFile;
        }
        else
        {
          return this.ImageFromBase64;
        }
      }
      // When Embedded is false, value is ignored and null is passed on to ImageFromBase64.
      set
      {
        if (!this.Embedded)
        {
          this.ImageFromBase64 = null;
        }
        else
        {
          this.ImageFromBase64 = value;
        }
      }
    }

    [XmlIgnore]
    public Image ImageFromFile
    {
      get
      {
        try
        {
          // GetThumbnail throws on a missing or unreadable file; that error becomes null here.
          return GetThumbnail(this.ImagePath);
        }
        catch
        {
          return null;
        }
      }
    }

    [XmlIgnore]
    public Image ImageFromBase64
    {
      get
      {
        try
        {
          var data = Convert.FromBase64String(this.Base64);
          // The MemoryStream is deliberately not disposed, because GDI+ needs the stream for as
          // long as the image lives. Invalid or missing Base64 makes this method return null.
          return Image.FromStream(new MemoryStream(data, 0, data.Length), true);
        }
        catch
        {
          return null;
        }
      }
      set
      {
        try
        {
          ImageConverter converter = new ImageConverter();
          var bytes = converter.ConvertTo(value, typeof(byte[])) as byte[];
          this.Base64 = Convert.ToBase64String(bytes);
        }
        catch
        {
          this.Base64 = string.Empty;
        }
      }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// XmlSerializer needs this parameterless constructor.
    /// </summary>
    public DiscData()
    {
      this.Date = InitDate;
    }

    public DiscData(bool embedded) : this()
    {
      this.Embedded = embedded;
    }

    #endregion

    #region Method

    /// <summary>
    /// インスタンスをコピー
    /// </summary>
    public DiscData Clone(DiscData data)
    {
      this.Title = data.Title;
      this.FilePath = data.FilePath;
      this.Start = data.Start;
      this.End = data.End;
      this.Date = data.Date;
      this.Remarks = data.Remarks;
      this.Class1 = data.Class1;
      this.Class2 = data.Class2;
      this.Class3 = data.Class3;
      this.File1 = data.File1;
      this.File2 = data.File2;
      this.File3 = data.File3;
      this.Count = data.Count;
      this.Records = new List<RecordData>();
      foreach (RecordData record in data.Records)
      {
        this.Records.Add(record.Clone());
      }
      this.ImagePath = data.ImagePath;
      this.Base64 = data.Base64;
      this.Embedded = data.Embedded;
      return this;
    }

    /// <summary>
    /// DataRow情報を取得
    /// </summary>
    public DataRow GetDataRow(DataTable table)
    {
      DataRow row = table.NewRow();

      foreach (DataColumn column in table.Columns)
      {
        string name = column.ColumnName;
        row[name] = this.GetValue(name);
      }

      return row;
    }

    /// <summary>
    /// name で指定された値を返す。
    /// </summary>
    public object GetValue(string name)
    {
      Type type = typeof(DiscData);
      FieldInfo field = type.GetField(name);
      if (field != null)
      {
        object value = field.GetValue(this);
        if (value != null)
        {
          return value;
        }
      }
      PropertyInfo property = type.GetProperty(name);
      if (property != null)
      {
        object value = property.GetValue(this, null);
        if (value != null)
        {
          return value;
        }
      }

      return null;
    }

    /// <summary>
    /// Records リストから最初日時を取得する。
    /// </summary>
    public DateTime GetStartDate()
    {
      // Starts at DateTime.MaxValue, which is beyond DateTimePicker.MaxDate. With no records, the
      // check below therefore turns the result into InitDate.
      DateTime result = DateTime.MaxValue;
      foreach (RecordData record in this.Records)
      {
        if (record.Date.CompareTo(result) < 0)
        {
          result = record.Date;
        }
      }
      return result >= MaxDate ? InitDate : result;
    }

    /// <summary>
    /// Records リストから最終日時を取得する。
    /// </summary>
    public DateTime GetEndDate()
    {
      // Mirror of GetStartDate: with no records DateTime.MinValue stays below MinDate, so InitDate
      // is returned.
      DateTime result = DateTime.MinValue;
      foreach (RecordData record in this.Records)
      {
        if (record.Date.CompareTo(result) > 0)
        {
          result = record.Date;
        }
      }
      return result <= MinDate ? InitDate : result;
    }

    /// <summary>
    /// BindingList リストにデータバインドを追加し、その Binding インスタンスを返す。
    /// </summary>
    public Binding GetBinding(string property, string member)
    {
      // The binding's data source is this object, and member names one of its properties.
      var binding = new Binding(property, this, member);
      this.BindingList.Add(binding);
      return binding;
    }

    /// <summary>
    /// BindingList リスト要素を値更新する。
    /// </summary>
    public void SetBinding()
    {
      foreach (Binding binding in this.BindingList)
      {
        // Pulls each bound control's current value back into this object.
        binding.ReadValue();
      }
    }

    /// <summary>
    /// サムネールイメージを取得する。
    /// </summary>
    public static Image GetThumbnail(string file)
    {
      // Fits the image inside a 480×480 canvas and keeps its aspect ratio, enlarging small images
      // as well. Example: 1920×1080 gives scale 0.25, so 480×270 drawn at (0,105); 240×120 gives
      // scale 2, so 480×240 at (0,120). The source image is disposed, and the caller owns the
      // returned bitmap.
      using (var image = Image.FromFile(file))
      {
        var smallImage = new Bitmap(480, 480);

        // 元の画像が縮小画像に敷き詰める倍率
        var scale = Math.Min(1.0 * smallImage.Width / image.Width, 1.0 * smallImage.Height / image.Height);

        // 比率倍の幅と高さ
        var scaleWidth = (int)(image.Width * scale);
        var scaleHeight = (int)(image.Height * scale);

        // 追加X,Y座標の算出
        var x = (smallImage.Width - scaleWidth) / 2;
        var y = (smallImage.Height - scaleHeight) / 2;

        using (Graphics g = Graphics.FromImage(smallImage))
        {
          g.DrawImage(image, x, y, scaleWidth, scaleHeight);
          return smallImage;
        }
      }
    }

    #endregion

    #region Comparison

    public class Comparer : IComparer
    {
      public int Compare(object x, object y)
      {
        return DiscData.Compare(x, y);
      }
    }

    public static int Compare(object x, object y)
    {
      DiscData a = x as DiscData;
      DiscData b = y as DiscData;

      // Reference equality; two nulls compare equal, and a null sorts before any disc.
      if (a == b) { return 0; }
      if (a == null) { return -1; }
      if (b == null) { return 1; }

      return a.CompareTo(b);
    }

    /// <summary>
    /// Any non-DiscData argument makes this instance sort first. The fields are compared in a fixed
    /// priority order, and the first difference decides.
    /// </summary>
    public int CompareTo(object obj)
    {
      DiscData target = obj as DiscData;
      if (target == null) { return -1; }

      int result = this.Class1.CompareTo(target.Class1);
      if (result != 0) { return result;}
      result = this.Class2.CompareTo(target.Class2);
      if (result != 0) { return result; }
      result = this.Class3.CompareTo(target.Class3);
      if (result != 0) { return result; }
      result = this.Title.CompareTo(target.Title);
      if (result != 0) { return result; }
      result = this.Start.CompareTo(target.Start);
      if (result != 0) { return result; }
      result = this.End.CompareTo(target.End);
      if (result != 0) { return result; }
      result = this.Date.CompareTo(target.Date);
      if (result != 0) { return result; }
      result = this.Remarks.CompareTo(target.Remarks);
      if (result != 0) { return result; }
      result = this.File1.CompareTo(target.File1);
      if (result != 0) { return result; }
      result = this.File2.CompareTo(target.File2);
      if (result != 0) { return result; }
      result = this.File3.CompareTo(target.File3);
      if (result != 0) { return result; }
      result = this.ImagePath.CompareTo(target.ImagePath);
      if (result != 0) { return result; }

      // Both Count properties are overwritten with their real record counts before the comparison,
      // so this comparison updates the stored Count on both objects.
      this.Count = this.Records.Count;
      result = this.Count.CompareTo(target.Count = target.Records.Count);
      if (result != 0) { return result; }
      // Runs only when the counts are equal, so every record pair is compared by position.
      for (int i = 0; i < this.Records.Count && i < target.Records.Count; i++)
      {
        result = this.Records[i].CompareTo(target.Records[i]);
        if (result != 0) { return result; }
      }
      result = this.FilePath.CompareTo(target.FilePath);
      if (result != 0) { return result; }
      result = this.Embedded.CompareTo(target.Embedded);
      return result;
    }

    /// <summary>
    /// Equality uses Title alone, so two discs can be Equal while CompareTo still tells them apart.
    /// </summary>
    public override bool Equals(object obj)
    {
      DiscData p = obj as DiscData;
      if (p == null)
      {
        return base.Equals(obj);
      }
      return (string.Equals(this.Title, p.Title));
    }

    public override int GetHashCode()
    {
      return (this.Title == null) ? 0 : this.Title.GetHashCode();
    }

    public override string ToString()
    {
      // Example: Title "X" with Count 1234 gives "X (1,234)", using the current culture's group
      // separator.
      return string.Format("{0} ({1:#,0})", this.Title, this.Count);
    }

    #endregion

    #region Serialize/DeSerialize

    /// <summary>
    /// Built once: a serializer made with extra types is not cached, and each new one would
    /// generate another assembly.
    /// </summary>
    private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(DiscData), new Type[] { typeof(RecordData) });

    public static void Serialize(string file, DiscData disc)
    {
      // Overwrites any existing file and writes UTF-8 without a byte order mark.
      using (StreamWriter sw = new StreamWriter(file, false, new System.Text.UTF8Encoding(false)))
      {
        Serializer.Serialize(sw, disc);
      }
    }

    public static DiscData Deserialize(string file)
    {
      using (StreamReader streamReader = new StreamReader(file, new System.Text.UTF8Encoding(false)))
      {
        var disc = Serializer.Deserialize(streamReader) as DiscData;
        // FilePath is excluded from the XML, so it is restored here from the file that was
        // actually read.
        disc.FilePath = file;
        return disc;
      }
    }

    #endregion

    #region GetDiscList

    public static List<DiscData> GetDiscList(string dir)
    {
      // Blocks the caller until the scan ends; errors from DoWork, such as a missing directory,
      // arrive wrapped in an AggregateException.
      return Task.Run<List<DiscData>>(() =>
      {
        return DoWork(dir);
      }).Result;
    }

    public static Task<List<DiscData>> DoWorkAsync(string dir)
    {
      // Returns an unstarted task; the caller must call Start before awaiting it.
      return new Task<List<DiscData>>(() =>
      {
        return DoWork(dir);
      });
    }

    public static List<DiscData> DoWork(string dir)
    {
      var lists = new List<DiscData>();
      // Searches all subdirectories, and the result follows the order returned by
      // Directory.GetFiles.
      var files = Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories);
      foreach (var file in files)
      {
        try
        {
          lists.Add(Deserialize(file));
        }
        catch { }
      }
      return lists;
    }

    #endregion

  }
}
