/*
 * Shared base for the device configuration models: it raises PropertyChanged for their setters and
 * supplies the parsing helpers they use on device replies. ExtractResponseValues finds the fields
 * after a command key, and the TryParse helpers turn single fields into numbers clamped to a
 * range.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace LanmeLia.Models
{
    /// <summary>
    /// 配置模块基类，实现属性变更通知
    /// 将通用的数值范围校验、协议解析封装到此类中
    /// </summary>
    public abstract class BaseConfig : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the property name when a setter calls without an argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 范围校验：将输入值截断到指定范围
        /// </summary>
        protected static bool TryParseUInt(string? input, out uint result, uint min = 0, uint max = uint.MaxValue)
        {
            // Input is trimmed first; a parsed value is clamped and still reports true, so 2000
            // with max 1024 gives 1024. On failure, including null, result is min, which is 0 by
            // default.
            if (uint.TryParse(input?.Trim(), out result))
            {
                result = Math.Clamp(result, min, max);
                return true;
            }
            result = min;
            return false;
        }

        /// <summary>
        /// 范围校验：将输入值截断到指定范围
        /// </summary>
        protected static bool TryParseInt(string? input, out int result, int min = int.MinValue, int max = int.MaxValue)
        {
            if (int.TryParse(input?.Trim(), out result))
            {
                result = Math.Clamp(result, min, max);
                return true;
            }
            result = min;
            return false;
        }

        /// <summary>
        /// 从设备响应中提取关键值
        /// </summary>
        protected static string[] ExtractResponseValues(string deviceResponse, string targetKey, int expectedCount = 0)
        {
            if (string.IsNullOrEmpty(deviceResponse) || string.IsNullOrEmpty(targetKey))
            {
                return Array.Empty<string>();
            }

            // The key must be followed by ':', '|' or ',', and everything up to the next ';' is
            // captured; case is ignored and only the first occurrence is used.
            var pattern = targetKey + @"[:|,]([^;]+);";
            var match = Regex.Match(deviceResponse, pattern, RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return Array.Empty<string>();
            }

            var parts = match.Groups[1].Value.Split(',');
            var result = parts.Select(v => v.Trim()).Where(v => !string.IsNullOrEmpty(v)).ToArray();

            // Fields are already trimmed with empty ones dropped; a positive expectedCount cuts or
            // pads the array to exactly that length, so 'A,B' with count 3 gives A, B and an empty
            // string.
            if (expectedCount > 0)
            {
                var padded = new string[expectedCount];
                for (int i = 0; i < expectedCount; i++)
                {
                    padded[i] = i < result.Length ? result[i] : string.Empty;
                }
                return padded;
            }

            return result;
        }

        /// <summary>
        /// 范围校验：将输入值截断到指定范围
        /// </summary>
        protected static bool TryParseDouble(string? input, out double result, double min = double.MinValue, double max = double.MaxValue)
        {
            // Unlike the integer helpers, this one parses with the invariant culture and any
            // number style, so '1.5' reads the same under every locale.
            if (double.TryParse(input?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
            {
                result = Math.Clamp(result, min, max);
                return true;
            }
            result = min;
            return false;
        }
    }
}
