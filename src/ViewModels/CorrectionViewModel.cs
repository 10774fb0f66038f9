/*
 * Drives the correction-receipt window: it saves an Excel template for the connected register and
 * sends corrections read from a filled Excel file, doing all register work through the shared
 * MainViewModel. A send runs in a fixed order: import, refresh and compare the registration
 * number, FFD check, shift preparation, one receipt per valid row with an archive record, cloud
 * sync, writing results back into the file, and finishing the shift. IsSending disables both
 * commands for the whole send.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Utils;
using EvvoDex.Views;
using Microsoft.Win32;

namespace EvvoDex.ViewModels
{
    /// <summary>
    /// Окно чеков коррекции: шаблон Excel и отправка коррекций из Excel-файла через главную
    /// модель (смена, ФФД, печать, облако).
    /// </summary>
    public sealed class CorrectionViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly MainViewModel _main;
        private readonly CorrectionExcelTemplateService _template = new();
        private readonly CorrectionExcelImportService _import = new();
        private readonly CorrectionSendArchiveService _archive = new("EvvoDex");
        /// <summary>
        /// Read directly by the command predicates and the close check; change it only through
        /// IsSending so the commands are re-queried.
        /// </summary>
        private bool _isSending;
        private string _statusText = "Создайте шаблон или выберите заполненный Excel-файл.";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Окно должно закрыться: коррекции больше недоступны.</summary>
        public event Action? CloseRequested;

        /// <summary>
        /// One line per document of the last send, cleared when a new send starts; invalid rows are
        /// listed before the printed ones.
        /// </summary>
        public ObservableCollection<string> Results { get; } = new();

        public RelayCommand CreateTemplateCommand { get; }
        public RelayCommand SendFromExcelCommand { get; }

        public CorrectionViewModel(MainViewModel main)
        {
            _main = main;
            // MainViewModel keeps a reference to this instance through the handler until Dispose
            // removes it.
            _main.PropertyChanged += MainOnPropertyChanged;
            CreateTemplateCommand = new RelayCommand(CreateTemplate, () => !_isSending);
            SendFromExcelCommand = new RelayCommand(() => SendFromExcelAsync(), () => !_isSending);
        }

        public string KktRegNumber => _main.KktRegNumber;

        public string StatusText
        {
            get => _statusText;
            private set
            {
                if (_statusText == value) return;
                _statusText = value;
                OnPropertyChanged();
            }
        }

        public bool IsSending
        {
            get => _isSending;
            private set
            {
                if (_isSending == value) return;
                _isSending = value;
                OnPropertyChanged();
                // Without these calls WPF would keep the buttons in their old enabled state after
                // a send starts or ends.
                CreateTemplateCommand.RaiseCanExecuteChanged();
                SendFromExcelCommand.RaiseCanExecuteChanged();
            }
        }

        private void MainOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.KktRegNumber)) OnPropertyChanged(nameof(KktRegNumber));
            // The window is asked to close only when corrections become unavailable while no send
            // is running; during a send the window stays open.
            if (e.PropertyName == nameof(MainViewModel.CanOpenCorrections) && !_isSending && !_main.CanOpenCorrections)
                CloseRequested?.Invoke();
        }

        private void CreateTemplate()
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"Коррекции_{_main.KktRegNumber}.xlsx"
            };
            // ShowDialog returns bool?, and both null and false count as cancel.
            if (dialog.ShowDialog() != true) return;
            try
            {
                // A registration number of "-" is passed as an empty string, so the template gets
                // no number.
                _template.CreateTemplate(dialog.FileName, _main.KktRegNumber == "-" ? "" : _main.KktRegNumber);
                StatusText = "Шаблон сохранён: " + dialog.FileName;
                _main.Log("Коррекции: шаблон создан " + dialog.FileName);
            }
            catch (Exception ex)
            {
                _main.Log("CreateTemplate EX: " + ex.Message);
                InfoDialog.Show("Шаблон", "Не удалось сохранить шаблон.", ex.Message, InfoDialog.DialogKind.Warning);
            }
        }

        private async Task SendFromExcelAsync()
        {
            var dialog = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx" };
            if (dialog.ShowDialog() != true) return;
            var path = dialog.FileName;

            // Every return inside the try passes through the finally, which clears IsSending
            // again.
            IsSending = true;
            Results.Clear();
            try
            {
                StatusText = "Читаю файл...";
                CorrectionImportResult import;
                // A VATIN of "-" is passed as null. Only IOException is caught here and reported
                // as a locked file; any other exception reaches the outer catch.
                try
                {
                    import = _import.Import(path, _main.KktVatin == "-" ? null : _main.KktVatin);
                }
                catch (IOException ex)
                {
                    InfoDialog.Show("Чеки коррекции", "Не удалось открыть файл — закройте его в Excel.", ex.Message, InfoDialog.DialogKind.Warning);
                    return;
                }
                // An empty file stops before the register is touched or the file is rewritten.
                if (import.IsEmpty)
                {
                    StatusText = "Файл пустой.";
                    new FileStatusWindow(FileStatusKind.Empty).ShowDialog();
                    return;
                }

                // Register data is reread first so the comparison uses the register connected now.
                await _main.RefreshKktInfoAsync();
                // The file's number is trimmed but compared ordinally, so every other character
                // must match exactly.
                if (!string.Equals(import.KktRegNumber.Trim(), _main.KktRegNumber, StringComparison.Ordinal))
                {
                    StatusText = "Файл для другой ККТ.";
                    InfoDialog.Show("Чеки коррекции", "РНМ в файле не совпадает с подключённой ККТ.",
                        $"В файле (B1): «{import.KktRegNumber}», подключена: «{_main.KktRegNumber}».", InfoDialog.DialogKind.Warning);
                    return;
                }

                // Invalid rows never reach the register; they become Error results with their own
                // message and are still written back to the file.
                var valid = import.Docs.Where(d => d.IsValid).ToList();
                var results = import.Docs.Where(d => !d.IsValid)
                    .Select(d => new CorrectionExcelTemplateService.DocResult(d, CorrectionSendResult.Error, d.Error!)).ToList();
                foreach (var r in results) Results.Add($"❌ {r.Doc.Id}: {r.Message}");

                if (valid.Count > 0)
                {
                    // The check covers each distinct receipt type among valid rows; on failure
                    // nothing is printed and the return also skips writing results, the
                    // invalid-row errors included.
                    var check = _main.CheckFfdBeforeCorrections(valid.Select(d => d.Request.ReceiptType).Distinct().ToList(), out var ffdError);
                    if (check != MainViewModel.FfdCorrectionsCheck.Ok)
                    {
                        StatusText = "Отправка остановлена: ФФД.";
                        InfoDialog.Show("Чеки коррекции", "Отправка невозможна.", ffdError, InfoDialog.DialogKind.Warning);
                        return;
                    }
                    StatusText = "Готовлю смену...";
                    if (!await _main.PrepareShiftForCorrectionsAsync())
                    {
                        StatusText = "Не удалось подготовить смену.";
                        InfoDialog.Show("Чеки коррекции", "Не удалось подготовить смену для коррекций.", _main.LastKktErrorFriendly, InfoDialog.DialogKind.Warning);
                        return;
                    }

                    // Receipts print one at a time in file order; a failed one is recorded and the
                    // loop goes on with the next.
                    for (var i = 0; i < valid.Count; i++)
                    {
                        var doc = valid[i];
                        StatusText = $"Пробиваю {i + 1} из {valid.Count}: коррекция {doc.Id}...";
                        var ok = await _main.PrintCorrectionReceiptAsync(doc.Request);
                        // Falls back to a fixed text when the friendly error is null or empty.
                        var message = ok ? "" : (_main.LastKktErrorFriendly is { Length: > 0 } e ? e : "Не удалось пробить чек");
                        var result = ok ? CorrectionSendResult.Ok : CorrectionSendResult.Error;
                        // Each attempt is archived before the next starts, with an empty id when
                        // the row has none.
                        _archive.Record(_main.KktRegNumber, doc.Id ?? "", doc.Request.ReceiptType, doc.Amount, result, message);
                        results.Add(new CorrectionExcelTemplateService.DocResult(doc, result, message));
                        Results.Add($"{(ok ? "✅" : "❌")} {doc.Id}: {result.ToDisplay(message)}");
                    }
                    await _main.SyncCorrectionLogToCloudAsync();
                }

                // Results go back into the file that was read; a locked file only adds a warning,
                // and the counts below are still shown.
                var report = CorrectionExcelTemplateService.WriteResultsToFile(path, results);
                if (report.FileLocked)
                    InfoDialog.Show("Чеки коррекции", "Файл занят — результаты не записаны в Excel.",
                        "Они сохранены и не потеряются. Закройте файл в Excel.\n" + string.Join("\n", report.Errors), InfoDialog.DialogKind.Warning);

                // The shift is finished only when something was sent, and only after the results
                // are written.
                if (valid.Count > 0) await _main.FinishCorrectionsShiftAsync();

                // With three rows, one invalid and one failed print, this gives "пробито 1, ошибок
                // 2".
                var failed = results.Count(r => !r.Result.IsSuccess());
                StatusText = $"Готово: пробито {results.Count - failed}, ошибок {failed}.";
                if (failed == 0)
                    new FileStatusWindow(FileStatusKind.Success).ShowDialog();
                else
                    InfoDialog.Show("Чеки коррекции", StatusText, "Причины записаны в колонку «Результат» файла.", InfoDialog.DialogKind.Warning);
            }
            catch (Exception ex)
            {
                // The log gets the full exception with its stack trace; the user sees only the
                // message.
                _main.Log("SendFromExcel EX: " + ex);
                StatusText = "Ошибка: " + ex.Message;
            }
            finally
            {
                IsSending = false;
            }
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Must run when the window closes, or MainViewModel keeps raising events into this
        /// instance.
        /// </summary>
        public void Dispose() => _main.PropertyChanged -= MainOnPropertyChanged;
    }
}
