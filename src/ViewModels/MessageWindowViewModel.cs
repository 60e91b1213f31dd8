/*
 * Backs a message dialog: the caller passes the title, the messages and whether Cancel is shown.
 * Each command records its result in DialogResult before raising RequestClose, so the window can
 * read the result as it closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;

namespace PrisaTo.ViewModels
{
    public partial class MessageWindowViewModel : ObservableObject
    {
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string? SubMessage { get; set; }
        public bool ShowCancel { get; set; } = false;
        public string OkText { get; set; } = "확인";
        public string CancelText { get; set; } = "취소";
        /// <summary>
        /// Stays null until a command runs, so a window closed any other way reports neither
        /// choice.
        /// </summary>
        public bool? DialogResult { get; set; }

        public MessageWindowViewModel(
            string title,
            string message,
            string? subMessage = null,
            bool showCancel = false)
        {
            Title = title;
            Message = message;
            SubMessage = subMessage;
            ShowCancel = showCancel;
        }

        public event Action? RequestClose;

        [RelayCommand]
        private void Ok()
        {
            DialogResult = true;
            RequestClose?.Invoke();
        }

        [RelayCommand]
        private void Cancel()
        {
            DialogResult = false;
            RequestClose?.Invoke();
        }
    }
}
