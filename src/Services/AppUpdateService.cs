/*
 * Checks a remote share for a newer build of the running program and, when one exists, downloads
 * it and leaves the file replacement to a batch script. CheckForUpdateAsync fetches update.json
 * through TryGetAsync, which walks the candidate URLs from GetDownloadUrls and keeps the first
 * success. The manifest becomes an UpdateInfo only when its version is above CurrentVersion.
 * DownloadAndApplyAsync takes that UpdateInfo and streams the executable to a temp folder, from
 * either the manifest's direct URL or the same URL walk. It then checks an optional SHA-256,
 * writes the script and starts it, and both public methods report through optional callbacks and
 * return null or false instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;

namespace EvvoDex.Services
{
    /// <summary>
    /// Raw shape of update.json; any field may be absent, so all are nullable, and names are
    /// matched case-insensitively when deserialized.
    /// </summary>
    public sealed class UpdateManifest
    {
        public string? Version { get; set; }
        public string? DownloadUrl { get; set; }
        public string? Changelog { get; set; }
        public string? Sha256 { get; set; }
    }

    /// <summary>
    /// Normalized result passed from CheckForUpdateAsync to DownloadAndApplyAsync; its strings are
    /// never null, and an empty DownloadUrl or Sha256 means no direct URL or no checksum.
    /// </summary>
    public sealed class UpdateInfo
    {
        public Version NewVersion { get; set; } = new(1, 0, 0);
        public string DownloadUrl { get; set; } = "";
        public string Changelog { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Holds no instance fields, so one instance can serve repeated checks; all network state lives
    /// in the static client.
    /// </summary>
    public sealed class AppUpdateService
    {
        /// <summary>
        /// One client shared by every request in the process, with a 30-second timeout per request.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        // The share's address: EVVODEX_UPDATE_URL, else the public server.
        private static string NextcloudBaseUrl => Environment.GetEnvironmentVariable("EVVODEX_UPDATE_URL") ?? "https://updates.example";
        /// <summary>
        /// Used both in URL paths and as the Basic auth user name for public.php requests.
        /// </summary>
        private const string ShareToken = "YOUR_SHARE_TOKEN";
        private static string NextcloudShareUrl => $"{NextcloudBaseUrl}/s/{ShareToken}";

        /// <summary>
        /// Compared with the manifest version; an update is offered only when the server's version
        /// is strictly greater.
        /// </summary>
        public static Version CurrentVersion => AppVersion.Parsed;

        /// <summary>
        /// Возвращает все возможные URL для скачивания по имени файла.
        /// </summary>
        private static string[] GetDownloadUrls(string fileName)
        {
            // Order matters: TryGetAsync tries these top to bottom and keeps the first success.
            // fileName goes in unescaped, so it must be URL-safe, as update.json and EvvoDex.exe
            // are.
            return new[]
            {
                // WebDAV: формат /public.php/dav/files/{token}/{файл}
                $"{NextcloudBaseUrl}/public.php/dav/files/{ShareToken}/{fileName}",
                // WebDAV только имя файла (если WebDAV отдаёт корень из-за прав)
                $"{NextcloudBaseUrl}/public.php/webdav/{fileName}",
                // Nextcloud public download API
                $"{NextcloudShareUrl}/download?path=%2F&files={fileName}",
                // index.php вариант (Nextcloud 22+)
                $"{NextcloudBaseUrl}/index.php/s/{ShareToken}/download?path=%2F&files={fileName}",
                // Альтернативный формат download
                $"{NextcloudShareUrl}/download/{fileName}"
            };
        }

        /// <summary>
        /// Returns a success response that the caller owns and must dispose, or null when every URL
        /// failed by status or exception; failed responses are disposed here so their connections
        /// are freed.
        /// </summary>
        private async Task<HttpResponseMessage?> TryGetAsync(string fileName, Action<string>? log = null)
        {
            foreach (var url in GetDownloadUrls(fileName))
            {
                try
                {
                    log?.Invoke($"Попытка: {url}");
                    var req = new HttpRequestMessage(HttpMethod.Get, url);

                    // Public WebDAV uses Basic auth with share token as username.
                    if (url.Contains("public.php/"))
                    {
                        // The token, a colon and an empty password: a token abc becomes abc:
                        // before Base64 encoding.
                        var creds = Convert.ToBase64String(Encoding.UTF8.GetBytes(ShareToken + ":"));
                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", creds);
                    }

                    // Only the headers are awaited, so a large file is not buffered before the
                    // caller starts streaming it.
                    var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode)
                    {
                        log?.Invoke($"OK: {url} → {resp.StatusCode}");
                        return resp;
                    }
                    log?.Invoke($"Не подошёл ({resp.StatusCode}): {url}");
                    resp.Dispose();
                }
                catch (Exception ex)
                {
                    // Network errors and timeouts don't end the loop; the next URL is tried.
                    log?.Invoke($"Ошибка ({ex.Message}): {url}");
                }
            }
            return null;
        }

        public async Task<UpdateInfo?> CheckForUpdateAsync(Action<string>? log = null)
        {
            try
            {
                log?.Invoke("Проверка обновлений...");

                // The using disposes the response after the body is read, on every exit path.
                using var response = await TryGetAsync("update.json", log);
                if (response is null)
                {
                    log?.Invoke("Не удалось скачать update.json ни по одному URL.");
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                log?.Invoke("Получен манифест: " + json);
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A body that isn't valid JSON throws here and ends in the catch below, returning
                // null.
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, opts);

                if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
                {
                    log?.Invoke("Манифест пустой или невалидный.");
                    return null;
                }

                // Throws on a single-part value such as "1", which also lands in the catch. If the
                // local version is 1.2.0, a server "1.2" counts as lower, because a missing
                // component is -1.
                var serverVersion = Version.Parse(manifest.Version);
                var localVersion = CurrentVersion;

                log?.Invoke($"Локальная: {localVersion}, Сервер: {serverVersion}");

                // Equal versions return null too, so the same build is never offered again.
                if (serverVersion <= localVersion)
                {
                    log?.Invoke("Обновлений нет.");
                    return null;
                }

                return new UpdateInfo
                {
                    NewVersion = serverVersion,
                    DownloadUrl = !string.IsNullOrWhiteSpace(manifest.DownloadUrl) ? manifest.DownloadUrl! : "",
                    Changelog = manifest.Changelog ?? "",
                    Sha256 = manifest.Sha256 ?? ""
                };
            }
            catch (Exception ex)
            {
                log?.Invoke("Ошибка проверки обновлений: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true once the replacement script has started, not once the update is installed.
        /// The script can delete the old EXE only after this process releases it, so the caller
        /// must exit after true. progress gets integer percentages only when the length is known.
        /// </summary>
        public async Task<bool> DownloadAndApplyAsync(UpdateInfo info, Action<string>? log = null, Action<int>? progress = null, Action<string>? progressDetail = null)
        {
            try
            {
                // Path of the running executable, which the script later deletes and overwrites.
                var currentExe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(currentExe))
                {
                    log?.Invoke("Не удалось определить путь текущего EXE.");
                    return false;
                }

                var tempDir = Path.Combine(Path.GetTempPath(), "EvvoDex_Update");
                Directory.CreateDirectory(tempDir);
                var newExe = Path.Combine(tempDir, "EvvoDex_new.exe");
                // The script sits outside tempDir because while running it deletes tempDir with
                // rd, and then itself.
                var batFile = Path.Combine(Path.GetTempPath(), "EvvoDex_update.bat");

                // Удаляем старые файлы если остались
                if (File.Exists(newExe))
                {
                    // A leftover file from an earlier attempt may still be locked; the whole
                    // folder is then recreated after a short pause, and if that fails the update
                    // aborts.
                    try { File.Delete(newExe); }
                    catch
                    {
                        log?.Invoke("Старый файл залочен, пересоздаю папку...");
                        try { Directory.Delete(tempDir, true); await Task.Delay(500).ConfigureAwait(false); Directory.CreateDirectory(tempDir); }
                        catch (Exception ex) { log?.Invoke("Не удалось очистить папку обновления: " + ex.Message); return false; }
                    }
                }

                HttpResponseMessage? resp;
                if (!string.IsNullOrWhiteSpace(info.DownloadUrl))
                {
                    // Прямой адрес из манифеста — только HTTPS или адрес самой шары (EVVODEX_UPDATE_URL).
                    if (!info.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        && !info.DownloadUrl.StartsWith(NextcloudBaseUrl + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        log?.Invoke("Адрес загрузки не HTTPS, обновление отклонено: " + info.DownloadUrl);
                        return false;
                    }
                    log?.Invoke("Скачивание (прямой URL): " + info.DownloadUrl);
                    resp = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    // A failed status here is not retried through the share list; it falls through
                    // to the null check below.
                    if (!resp.IsSuccessStatusCode) { resp.Dispose(); resp = null; }
                }
                else
                {
                    resp = await TryGetAsync("EvvoDex.exe", log);
                }

                if (resp is null)
                {
                    log?.Invoke("Не удалось скачать EvvoDex.exe.");
                    return false;
                }

                using (resp)
                {
                    resp.EnsureSuccessStatusCode();

                    // -1 marks an unknown length and switches progress to the 256 KB byte-count
                    // branch.
                    var totalBytes = resp.Content.Headers.ContentLength ?? -1L;

                    using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    // FileMode.Create truncates any file that survived the cleanup above.
                    using var fileStream = new FileStream(newExe, FileMode.Create, FileAccess.Write, FileShare.None);

                    var buffer = new byte[81920];
                    long downloaded = 0;
                    int read;
                    int lastPct = -1;
                    long lastReported = 0;

                    while ((read = await stream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                        downloaded += read;

                        if (totalBytes > 0)
                        {
                            // Integer division: 5242880 of 20971520 bytes gives 25, and callbacks
                            // fire only when that number changes.
                            var pct = (int)(downloaded * 100 / totalBytes);
                            if (pct != lastPct)
                            {
                                lastPct = pct;
                                // 1048576.0 is bytes per MiB, so 5242880 bytes prints as 5.0.
                                progressDetail?.Invoke($"{downloaded / 1048576.0:F1} / {totalBytes / 1048576.0:F1} МБ");
                                progress?.Invoke(pct);
                            }
                        }
                        else if (downloaded - lastReported >= 256 * 1024)
                        {
                            // Content-Length неизвестен: сообщаем объём скачанного каждые 256 КБ
                            lastReported = downloaded;
                            progressDetail?.Invoke($"{downloaded / 1048576.0:F1} МБ");
                        }
                    }
                    log?.Invoke($"Скачано: {downloaded / 1024} КБ");
                }

                // Контрольная сумма из манифеста (если задана): изменённый или обрезанный файл не ставится.
                if (!string.IsNullOrWhiteSpace(info.Sha256))
                {
                    string actual;
                    // Convert.ToHexString returns uppercase hex, hence the case-insensitive
                    // compare against the trimmed expected value.
                    using (var fs = File.OpenRead(newExe)) actual = Convert.ToHexString(SHA256.HashData(fs));
                    if (!actual.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        log?.Invoke($"SHA-256 не совпадает (ожидалась {info.Sha256}, получена {actual}), обновление отклонено.");
                        // The rejected download is removed so it doesn't stay in the update
                        // folder.
                        File.Delete(newExe);
                        return false;
                    }
                }

                // Батник ждёт удаления EXE, копирует новый, запускает и чистит
                var batContent = $"""
                                    @echo off
                                    chcp 65001 >nul
                                    set RETRIES=60
                                    :wait
                                    del "{currentExe}" 2>nul
                                    if not exist "{currentExe}" goto replace
                                    set /a RETRIES-=1
                                    if %RETRIES% LEQ 0 goto launch
                                    timeout /t 1 /nobreak >nul
                                    goto wait
                                    :replace
                                    copy /Y "{newExe}" "{currentExe}" >nul
                                    :launch
                                    start "" "{currentExe}"
                                    timeout /t 1 /nobreak >nul
                                    rd /s /q "{tempDir}" 2>nul
                                    del "%~f0" 2>nul
                                    """;

                // The script tries to delete the old EXE once a second, 60 times in all. If it
                // stays locked, the copy is skipped and the old file is relaunched; either way it
                // then removes tempDir and itself. UTF-8 without a BOM keeps stray bytes away from
                // @echo off, and chcp 65001 lets cmd read non-ASCII paths.
                await File.WriteAllTextAsync(batFile, batContent, new UTF8Encoding(false)).ConfigureAwait(false);
                log?.Invoke("Запуск обновления...");

                // UseShellExecute opens the .bat through its file association, and the hidden
                // style keeps its console out of sight.
                var psi = new ProcessStartInfo
                {
                    FileName = batFile,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The returned Process isn't kept; the script keeps running after this process
                // exits.
                Process.Start(psi);

                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke("Ошибка обновления: " + ex.Message);
                return false;
            }
        }
    }
}
