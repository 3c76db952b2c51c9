/*
 * Tails the current day's chat log in a chosen folder and shows its newest chat lines in a bound
 * list. A 500 ms timer calls MonitorCurrentDay, which resets state when the local date changes,
 * finds that day's file with FindDailyLog and hands off to ReadNewContent. ReadNewContent reads
 * only the bytes past a saved offset, cuts them into complete lines and passes each to AddMessage,
 * which parses it and appends it. The folder is saved to a settings file and reloaded at startup,
 * and choosing a new folder resets the same fields as a date change.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FirestormChatMini
{
    public class ChatMessage
    {
        public string Speaker { get; set; } = "";
        public string Time { get; set; } = "";
        public string Text { get; set; } = "";
    }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Expects a bracketed year/month/day hour:minute stamp, with optional seconds, then
        /// whitespace; everything after that becomes the body group.
        /// </summary>
        private static readonly Regex ChatPattern = new(
            @"^\[(?<date>\d{4}/\d{2}/\d{2} \d{2}:\d{2}(?::\d{2})?)\]\s+(?<body>.*)$",
            RegexOptions.Compiled);

        private readonly DispatcherTimer _timer;
        private readonly string _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FirestormChatMini",
            "settings.txt");

        private string? _logFolder;
        private string? _logPath;
        /// <summary>
        /// MinValue guarantees that the first tick counts as a date change and runs the reset.
        /// </summary>
        private DateOnly _activeDate = DateOnly.MinValue;
        /// <summary>
        /// Byte offset of the next unread byte in _logPath; it is kept at the first byte of a
        /// character.
        /// </summary>
        private long _position;
        /// <summary>
        /// Text after the last newline read so far, held until the rest of its line arrives.
        /// </summary>
        private string _pending = "";
        /// <summary>
        /// Set while today's file is missing, so a file that appears later is read from its start
        /// rather than its end.
        /// </summary>
        private bool _waitingForNewDailyFile;
        private const int MaxMessages = 100;

        public ObservableCollection<ChatMessage> Messages { get; } = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;

            // The timer is started even without a folder; MonitorCurrentDay then returns at once
            // until one is chosen.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (_, _) => MonitorCurrentDay();
            _timer.Start();

            LoadSavedFolder();
            if (string.IsNullOrWhiteSpace(_logFolder))
            {
                StatusText.Text = "最初にログ保存フォルダを設定してください";
                return;
            }

            PathText.Text = _logFolder;
            StatusText.Text = "当日のログを探しています…";
            // Runs once right away, so the window does not wait for the first tick.
            MonitorCurrentDay();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Firestorm のチャットログ保存フォルダを選択",
                Multiselect = false
            };

            if (!string.IsNullOrWhiteSpace(_logFolder) && Directory.Exists(_logFolder))
            {
                dialog.InitialDirectory = _logFolder;
            }

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            _logFolder = dialog.FolderName;
            try
            {
                var directory = Path.GetDirectoryName(_settingsPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Written without a byte order mark; LoadSavedFolder trims the text when reading
                // it back.
                File.WriteAllText(_settingsPath, _logFolder, new UTF8Encoding(false));

                // Same reset as a date change; MinValue makes the next MonitorCurrentDay take its
                // date-changed branch again.
                _logPath = null;
                _activeDate = DateOnly.MinValue;
                _position = 0;
                _pending = "";
                _waitingForNewDailyFile = false;
                Messages.Clear();

                PathText.Text = _logFolder;
                StatusText.Text = "当日のログを探しています…";
                MonitorCurrentDay();
            }
            catch (Exception ex)
            {
                StatusText.Text = "設定を保存できません: " + ex.Message;
            }
        }

        private void LoadSavedFolder()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    // A saved folder that no longer exists is ignored, and any read error is
                    // swallowed, leaving the folder unset.
                    var saved = File.ReadAllText(_settingsPath, Encoding.UTF8).Trim();
                    if (Directory.Exists(saved))
                    {
                        _logFolder = saved;
                    }
                }
            }
            catch
            {
            }
        }

        private void MonitorCurrentDay()
        {
            if (string.IsNullOrWhiteSpace(_logFolder))
            {
                return;
            }

            var today = DateOnly.FromDateTime(DateTime.Now);
            var dateChanged = _activeDate != today;

            if (dateChanged)
            {
                _activeDate = today;
                _logPath = null;
                _position = 0;
                _pending = "";
                _waitingForNewDailyFile = false;
                Messages.Clear();
                StatusText.Text = $"{today:yyyy-MM-dd} のログを探しています…";
            }

            var candidate = FindDailyLog(_logFolder, today);
            if (candidate is null)
            {
                _waitingForNewDailyFile = true;
                StatusText.Text = $"{today:yyyy-MM-dd} のログ待機中…";
                return;
            }

            // Only a different file path, compared ignoring case, resets the offset; the same file
            // keeps being read from _position.
            if (!string.Equals(_logPath, candidate, StringComparison.OrdinalIgnoreCase))
            {
                // A file already present when first found starts at its end, so old history is
                // skipped; one that appeared while waiting starts at 0 so none of it is lost.
                var startAtEnd = !_waitingForNewDailyFile;
                _logPath = candidate;

                try
                {
                    var info = new FileInfo(_logPath);
                    _position = startAtEnd ? info.Length : 0;
                    _pending = "";
                    _waitingForNewDailyFile = false;
                    StatusText.Text = "監視中：新着メッセージを待っています";
                }
                catch (IOException)
                {
                    return;
                }
            }

            ReadNewContent();
        }

        /// <summary>
        /// Looks for "chat-" plus the date in this order: the .txt file, the name with no
        /// extension, then the first "stem.*" match sorted ignoring case. Returns null if the
        /// folder is missing or listing fails.
        /// </summary>
        private static string? FindDailyLog(string folder, DateOnly date)
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }

            var stem = "chat-" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var txt = Path.Combine(folder, stem + ".txt");
            if (File.Exists(txt))
            {
                return txt;
            }

            var noExtension = Path.Combine(folder, stem);
            if (File.Exists(noExtension))
            {
                return noExtension;
            }

            try
            {
                return Directory
                    .GetFiles(folder, stem + ".*")
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        private void ReadNewContent()
        {
            if (string.IsNullOrWhiteSpace(_logPath) || !File.Exists(_logPath))
            {
                return;
            }

            try
            {
                // FileShare allows the writer to keep appending to or deleting the file while it
                // is read. An IOException thrown before the offset moves leaves it unchanged, so
                // the next tick retries the same bytes.
                using var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // A shorter file means it was rewritten; the offset jumps to the new end and its
                // contents are skipped.
                if (stream.Length < _position)
                {
                    _position = stream.Length;
                    _pending = "";
                    StatusText.Text = "ログが書き換わりました。新着を待っています";
                    return;
                }

                if (stream.Length == _position)
                {
                    return;
                }

                stream.Seek(_position, SeekOrigin.Begin);
                var bytes = new byte[stream.Length - _position];
                stream.ReadExactly(bytes);
                // A character whose bytes are not all written yet is left for the next tick, so
                // the offset stays at its first byte.
                var end = bytes.Length;
                // Walks back over at most three continuation bytes (10xxxxxx) to the lead byte of
                // the last character, then compares the bytes present with the length that lead
                // byte announces. For example, a chunk ending E3 81 stops at E3 with 2 of 3 bytes,
                // so end moves back to E3.
                var lead = end - 1;
                while (lead > 0 && end - lead < 4 && (bytes[lead] & 0xC0) == 0x80)
                {
                    lead--;
                }

                if (end - lead < (bytes[lead] >= 0xF0 ? 4 : bytes[lead] >= 0xE0 ? 3 : bytes[lead] >= 0xC0 ? 2 : 1))
                {
                    end = lead;
                }

                // The reader may consume a byte order mark at the start of the chunk and leaves
                // the memory stream open.
                using var reader = new StreamReader(new MemoryStream(bytes, 0, end), Encoding.UTF8, true, 1024, true);
                var text = reader.ReadToEnd();
                // Advances by the bytes decoded, not the characters produced, so the offset stays
                // a byte position.
                _position += end;

                // The last piece has no newline after it yet and goes to _pending. For example,
                // "a\nb" adds "a" and keeps "b".
                var lines = (_pending + text).Split('\n');
                _pending = lines[^1];
                for (var i = 0; i < lines.Length - 1; i++)
                {
                    // Strips the carriage return of CRLF line endings.
                    var line = lines[i].TrimEnd('\r');
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        AddMessage(line);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                StatusText.Text = "ログファイルへのアクセスが拒否されました";
            }
            catch (Exception ex)
            {
                StatusText.Text = "読み取りエラー: " + ex.Message;
            }
        }

        private void AddMessage(string line)
        {
            var match = ChatPattern.Match(line);
            if (!match.Success)
            {
                return;
            }

            // Seconds are accepted by the pattern, but Time keeps only hours and minutes.
            if (!DateTime.TryParse(match.Groups["date"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            {
                return;
            }

            var body = match.Groups["body"].Value;
            // Splits at the first ": ". Lines without one, or starting with it, are dropped, as
            // are lines with empty text.
            var separator = body.IndexOf(": ", StringComparison.Ordinal);
            if (separator <= 0)
            {
                return;
            }

            var speaker = body[..separator].Trim();
            var text = body[(separator + 2)..];
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            Messages.Add(new ChatMessage
            {
                Speaker = speaker,
                Time = time.ToString("HH:mm"),
                Text = text
            });

            // Drops the oldest entries from the front to keep at most MaxMessages.
            while (Messages.Count > MaxMessages)
            {
                Messages.RemoveAt(0);
            }

            if (Messages.Count > 0)
            {
                // Keeps the newest message in view.
                ChatList.ScrollIntoView(Messages[^1]);
            }

            StatusText.Text = $"監視中：表示 {Messages.Count}/{MaxMessages} 件";
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the timer so no tick touches the closed window.
            _timer.Stop();
            base.OnClosed(e);
        }
    }
}
