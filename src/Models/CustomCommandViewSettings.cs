using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LanmeLia.Models
{
    /// <summary>
    /// 自定义命令设置：文本框的每一行是一条命令
    /// </summary>
    public class CustomCommandViewSettings : BaseConfig
    {
        private ObservableCollection<string> _customCommands = new();

        /// <summary>
        /// Bound through StringCollectionToMultiLineConverter, which hands back a new collection on
        /// each edit.
        /// </summary>
        public ObservableCollection<string> CustomCommands
        {
            get => _customCommands;
            set { _customCommands = value; OnPropertyChanged(); }
        }

        public List<string> GenerateCustomCommands()
        {
            return CustomCommands.Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()).ToList();
        }
    }
}
