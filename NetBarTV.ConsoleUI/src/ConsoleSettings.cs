/*
 * Keeps the console's server host, port and admin token between runs in a JSON file under the
 * user's application data folder. Save encrypts the token with DPAPI for the current user and
 * writes only its base64 ciphertext. Load reverses that and never throws on a missing, damaged or
 * undecryptable file; it falls back to defaults and returns a warning instead.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetBarTV.ConsoleUI
{
    /// <summary>吧台控制台设置；管理员 Token 只以 DPAPI（当前用户）加密后的形式写入文件。</summary>
    internal sealed class ConsoleSettings
    {
        public string Host { get; set; } = string.Empty;

        /// <summary>The server's own default port.</summary>
        public int Port { get; set; } = 5080;

        /// <summary>
        /// Kept out of the JSON so the plain token never reaches disk; Save and Load carry it
        /// through ProtectedAdminToken.
        /// </summary>
        [JsonIgnore]
        public string? AdminToken { get; set; }

        /// <summary>
        /// JsonInclude lets the serializer read and write this private property, which holds base64
        /// of the DPAPI-protected UTF-8 token, or null when no token is set.
        /// </summary>
        [JsonInclude]
        private string? ProtectedAdminToken { get; set; }

        public static string SettingsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetBarTV", "console-settings.json");

        /// <summary>
        /// No file gives the defaults. A file that can't be read gives the defaults, and a token that
        /// can't be decrypted an empty token, each with a warning for the window.
        /// </summary>
        public static ConsoleSettings Load(out string? warning)
        {
            warning = null;
            if (!File.Exists(SettingsPath))
            {
                return new ConsoleSettings();
            }

            ConsoleSettings settings;
            try
            {
                // A file holding the JSON literal null deserializes to null; throwing sends it
                // down the same default path as broken JSON.
                settings = JsonSerializer.Deserialize<ConsoleSettings>(File.ReadAllText(SettingsPath)) ?? throw new JsonException();
            }
            catch (Exception)
            {
                warning = "设置文件无法读取，已使用默认设置，请重新填写并保存：" + SettingsPath;
                return new ConsoleSettings();
            }

            if (!string.IsNullOrEmpty(settings.ProtectedAdminToken))
            {
                try
                {
                    settings.AdminToken = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(settings.ProtectedAdminToken), null, DataProtectionScope.CurrentUser));
                }
                catch (Exception)
                {
                    // AdminToken stays null here, while Host and Port read from the file are kept.
                    warning = "管理员 Token 无法解密（可能由其他 Windows 用户或其他电脑保存），请重新填写并保存。";
                }
            }
            return settings;
        }

        public void Save()
        {
            // Re-encrypted on every save, and an empty token writes null, so clearing the token
            // also removes the stored ciphertext.
            ProtectedAdminToken = string.IsNullOrEmpty(AdminToken)
                ? null
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(AdminToken), null, DataProtectionScope.CurrentUser));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
