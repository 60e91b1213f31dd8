/*
 * One on/off application setting, tied to a registry value name and a description.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrisaTo.Models
{
    /// <summary>
    /// 애플리케이션 토글 설정 모델
    /// </summary>
    public partial class SettingsToggle: ObservableObject
    {
        [ObservableProperty]
        private string _registryKey = string.Empty; // 레지스트리 키
        [ObservableProperty]
        private string _description = string.Empty;
        [ObservableProperty]
        bool _isEnabled;

        /// <summary>
        /// When no value is passed, the toggle starts disabled.
        /// </summary>
        public SettingsToggle(string registryKey, string description, bool isEnabled = false)
        {
            this._description = description;
            this._registryKey = registryKey;
            this._isEnabled = isEnabled;
        }                    
    }
}
