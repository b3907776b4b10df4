using System.Globalization;

namespace WELBETOR.Plugins.PointCloud
{
  /// <summary>
  /// مقادیر خودکار PCD/LAS از کتابخانه ترجمه می‌شوند و سایر مقادیر
  /// لایه سفارشی فایل به همان شکل نمایش داده می‌شوند.
  /// </summary>
  internal static class PointClassNames
  {
    public static string Get(int index)
    {
      // The key is built with the invariant culture so lookup never depends on the user's number
      // format.
      string key = $"IDS_PointClass_{index.ToString(CultureInfo.InvariantCulture)}";
      string value = Properties.Resources.ResourceManager.GetString(key);
      // A missing or empty resource falls back to the formatted unknown name, so every class index
      // gets a label.
      return string.IsNullOrEmpty(value)
        ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.IDS_PointClass_Unknown, index)
        : value;
    }
  }
}
