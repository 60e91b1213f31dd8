/*
 * Wraps a ClipboardData item for WPF binding: its fields are exposed as read-only pass-through
 * properties, and only the favorite flag can be changed, with change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrisaTo.Models;
using System;
using System.Windows.Media.Imaging;

namespace PrisaTo.ViewModels
{
    public partial class ClipboardItemViewModel : ObservableObject
    {
        /// <summary>
        /// The attribute generates the notifying ClipboardData property that every pass-through
        /// property reads.
        /// </summary>
        [ObservableProperty]
        private ClipboardData clipboardData;

        public string Text => ClipboardData.Text;
        public bool IsText => ClipboardData.IsText;
        public bool IsImage => ClipboardData.IsImage;
        public string DisplayTooltip => ClipboardData.DisplayTooltip;

        // UI 바인딩을 위한 간편 속성
        public string Date => ClipboardData.DisplayTimestamp;
        public BitmapSource Thumbnail => ClipboardData.Thumbnail;

        public bool IsFavorite
        {
            get => ClipboardData.IsFavorite;
            set
            {
                // The model is written, and the change announced, only when the value actually
                // differs.
                if (ClipboardData.IsFavorite != value)
                {
                    ClipboardData.IsFavorite = value;
                    OnPropertyChanged();
                }
            }
        }

        public ClipboardItemViewModel(ClipboardData data)
        {
            // Null is rejected because every property dereferences ClipboardData.
            ClipboardData = data ?? throw new ArgumentNullException(nameof(data));
        }
    }
}
