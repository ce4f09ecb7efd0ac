using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;

/// <summary>
/// Single source of truth for player session and identity.
/// Session token may be stored encrypted; UserID/PlayerName/ProfileImageUrl use regular PlayerPrefs
/// so existing display and portrait code can read them.
/// </summary>
public static class SessionManager
{
    private static readonly string FileName = "session.dat";

    private static string FilePath
    {
        get
        {
            // Prefer Application.persistentDataPath — writable, not auto-deleted on game updates.
            return Path.Combine(Application.persistentDataPath, FileName);
        }
    }

    /// <summary>
    /// PlayerPrefs use raw keys (UserID, PlayerName, ProfileImageUrl).
    /// </summary>
    private static string GetPreferenceKey(string key)
    {
        return key;
    }

    public static int GetStoredInt(string key, int defaultValue = 0)
    {
        return PlayerPrefs.GetInt(GetPreferenceKey(key), defaultValue);
    }

    public static void SetStoredInt(string key, int value)
    {
        PlayerPrefs.SetInt(GetPreferenceKey(key), value);
    }

    public static string GetStoredString(string key, string defaultValue = "")
    {
        return PlayerPrefs.GetString(GetPreferenceKey(key), defaultValue);
    }

    public static void SetStoredString(string key, string value)
    {
        PlayerPrefs.SetString(GetPreferenceKey(key), value);
    }

    private static bool HasStoredKey(string key)
    {
        return PlayerPrefs.HasKey(GetPreferenceKey(key));
    }

    private static void DeleteStoredKey(string key)
    {
        PlayerPrefs.DeleteKey(GetPreferenceKey(key));
    }

    [Serializable]
    private class SessionData
    {
        public int userId;
        public string sessionToken;
        public string loginMethod;
        public string playerName;
        public string profileImageUrl;
    }

    // Single-slot cache: SessionManager only ever holds the CURRENT authenticated user's
    // session. If you need to look up another user's identity, use a different mechanism —
    // do NOT reach for SessionManager.SaveSession() with someone else's userId, that would
    // silently overwrite your own login.
    private static SessionData _cached;
    private static int CachedUserId;
    private static string CachedSessionToken = "";
    
    // derived once per session from device-bound key material (never stored in plaintext)
    private static byte[] _derivedAesKey;
    private static byte[] _derivedHmacKey;

    // ─── READ ─────────────────────────────────────────────

    public static int UserId
    {
        get { Load(); return CachedUserId; }
    }

    public static string SessionToken
    {
        get { Load(); return CachedSessionToken; }
    }

    public static string LoginMethod
    {
        get { return Load().loginMethod; }
    }

    public static string PlayerName
    {
        get { return Load().playerName; }
        // Setter must write through the same encrypted file the getter reads from —
        // otherwise any name edited elsewhere in the game never round-trips back here.
        set { var d = Load(); d.playerName = value; Save(d); }
    }

    public static string ProfileImageUrl
    {
        get { return Load().profileImageUrl; }
    }

    // ─── STATUS ───────────────────────────────────────────

    public static bool HasSession
    {
        get
        {
            Load();
            return CachedUserId > 0 && !string.IsNullOrEmpty(CachedSessionToken);
        }
    }

    /// <summary>
    /// Resolves userId for API calls. Uses runtime memory / encrypted session.dat, then PlayerPrefs "UserID".
    /// </summary>
    public static int ResolveUserId()
    {
        int id = UserId;
        if (id > 0)
            return id;
        id = GetStoredInt("UserID", 0);
        return id > 0 ? id : 0;
    }

    /// <summary>True if a positive user id is available.</summary>
    public static bool HasUserId
    {
        get { return ResolveUserId() > 0; }
    }

    public static bool IsGoogle
    {
        get { return LoginMethod == "google"; }
    }

    public static bool IsManual
    {
        get { return LoginMethod == "manual"; }
    }

    public static bool IsVk
    {
        get { return LoginMethod == "vk"; }
    }

    public static void AddTokenToForm(WWWForm form)
    {
        if (form == null) return;
        string token = SessionToken;
        if (string.IsNullOrEmpty(token)) return;
        form.AddField("token", token);
    }

    public static void AddAuthHeaders(UnityWebRequest request, int userId)
    {
        if (request == null || userId <= 0) return;
        if (string.IsNullOrEmpty(SessionToken)) return;

        request.SetRequestHeader("X-User-Id", userId.ToString());
        request.SetRequestHeader("Authorization", "Bearer " + SessionToken);
    }

    public static UnityWebRequest CreateAuthenticatedApiRequest(string url, string method, int userId, string jsonBody = null)
    {
        var request = new UnityWebRequest(url, method);
        request.downloadHandler = new DownloadHandlerBuffer();
        if (jsonBody != null)
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody));
            request.SetRequestHeader("Content-Type", "application/json");
        }
        AddAuthHeaders(request, userId);
        return request;
    }

    public static void AddAuthToForm(WWWForm form, int userId)
    {
        if (form == null || userId <= 0) return;
        form.AddField("userId", userId.ToString());
        AddTokenToForm(form);
    }

    public static void AddTokenToJObject(JObject obj)
    {
        if (obj == null) return;
        string token = SessionToken;
        if (string.IsNullOrEmpty(token)) return;
        obj["token"] = token;
        obj["sessionToken"] = token;
    }

    // ─── WRITE ────────────────────────────────────────────

    public static void SaveSession(int userId, string sessionToken, string loginMethod, string playerName = "")
    {
        var data = Load();

        int prefUserId = GetStoredInt("UserID", 0);

        if ((data.userId > 0 && data.userId != userId) ||
            (prefUserId > 0 && prefUserId != userId))
        {
            data = new SessionData();
            DeleteStoredKey("PlayerName");
            DeleteStoredKey("ProfileImageUrl");
        }

        data.userId = userId;
        data.sessionToken = sessionToken;
        data.loginMethod = loginMethod;

        if (!string.IsNullOrEmpty(playerName))
            data.playerName = playerName;

        // profileImageUrl is intentionally preserved

        Save(data);

        SetStoredInt("UserID", userId);

        if (!string.IsNullOrEmpty(playerName))
            SetStoredString("PlayerName", playerName);

        PlayerPrefs.Save();

        Debug.Log($"[Session] Saved: userId={userId}, method={loginMethod}");
    }

    public static void ClearSession()
    {
        // Notify server BEFORE clearing local session — token and userId are still available.
        int userId = UserId;
        string token = SessionToken;

        // Clear memory state FIRST (prevents Load() from restoring old session via Decrypt)
        _cached = new SessionData();
        CachedUserId = 0;
        CachedSessionToken = "";

        // Then delete file
        try
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Session] Failed to delete session file: {e.Message}");
        }

        DeleteStoredKey("UserID");
        DeleteStoredKey("PlayerName");
        DeleteStoredKey("ProfileImageUrl");
        PlayerPrefs.Save();

        // Fire-and-forget logout — survives scene destruction via DontDestroyOnLoad.
        // Uses live userId/token captured BEFORE memory was cleared above.
        if (userId > 0 && !string.IsNullOrEmpty(token))
            SendLogout(userId, token);

        Debug.Log("[Session] Cleared");
    }

    private static void SendLogout(int userId, string token)
    {
        var go = new GameObject("_LogoutSender");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var sender = go.AddComponent<LogoutSender>();
        sender.Send(userId, token);
    }

    /// <summary>
    /// Silently removes legacy client DB keys — identity comes only from session.dat.
    /// </summary>
    public static void MigrateFromPlayerPrefs()
    {
        if (File.Exists(FilePath))
        {
            if (!HasSession)
            {
                ClearLegacyIdentityPrefs();
                return;
            }

            SetStoredInt("UserID", UserId);
            if (string.IsNullOrEmpty(PlayerName))
                DeleteStoredKey("PlayerName");
            else
                SetStoredString("PlayerName", PlayerName);
            if (string.IsNullOrEmpty(ProfileImageUrl))
                DeleteStoredKey("ProfileImageUrl");
            else
                SetStoredString("ProfileImageUrl", ProfileImageUrl);
            PlayerPrefs.Save();
            return;
        }

        int oldId = GetStoredInt("UserID", 0);
        if (oldId > 0 || HasStoredKey("PlayerName") || HasStoredKey("ProfileImageUrl"))
        {
            ClearLegacyIdentityPrefs();
            Debug.Log($"[Session] Removed legacy PlayerPrefs identity userId={oldId}; re-login required.");
        }
    }

    private static void ClearLegacyIdentityPrefs()
    {
        DeleteStoredKey("UserID");
        DeleteStoredKey("PlayerName");
        DeleteStoredKey("ProfileImageUrl");
        PlayerPrefs.Save();
    }
    

    // ─── ENCRYPTION ───────────────────────────────────────
    // Device-bound tamper protection: key material derived once per session
    // from SystemInfo.deviceUniqueIdentifier + a fixed app salt via PBKDF2 —
    // the raw device ID is never written to disk or reused directly as a key.

    private static byte[] GetAesKey()
    {
        if (_derivedAesKey != null) return _derivedAesKey;
        using (var kdf = new Rfc2898DeriveBytes(
            SystemInfo.deviceUniqueIdentifier + "TacticalShooter_TallaFen_2024",
            Encoding.UTF8.GetBytes("TS_AES_v1"),
            5000))
        {
            _derivedAesKey = kdf.GetBytes(16);
        }
        return _derivedAesKey;
    }

    private static byte[] GetHmacKey()
    {
        if (_derivedHmacKey != null) return _derivedHmacKey;
        using (var kdf = new Rfc2898DeriveBytes(
            SystemInfo.deviceUniqueIdentifier + "TacticalShooter_TallaFen_2024",
            Encoding.UTF8.GetBytes("TS_HMAC_v1"),
            5000))
        {
            _derivedHmacKey = kdf.GetBytes(32);
        }
        return _derivedHmacKey;
    }

    // ─── LOAD / SAVE ──────────────────────────────────────

    private static SessionData Load()
    {
        if (_cached != null) return _cached;

        try
        {
            if (File.Exists(FilePath))
            {
                var data = File.ReadAllBytes(FilePath);
                var json = Decrypt(data);
                _cached = JsonUtility.FromJson<SessionData>(json);
                if (_cached != null)
                {
                    CachedUserId = _cached.userId;
                    CachedSessionToken = _cached.sessionToken ?? "";
                    return _cached;
                }
            }
        }
        catch (CryptographicException)
        {
            // Wrong device, wrong build, or tampered file (bad HMAC) — drop session, fail silent.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
            Debug.LogWarning("[Session] Session file tampered or from another device, cleared.");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Session] Failed to load session: {e.Message}");
        }

        _cached = new SessionData();
        CachedUserId = 0;
        CachedSessionToken = "";
        return _cached;
    }

    private static void Save(SessionData data)
    {
        _cached = data;
        CachedUserId = data.userId;
        CachedSessionToken = data.sessionToken ?? "";

        try
        {
            string json = JsonUtility.ToJson(data);
            byte[] encrypted = Encrypt(json);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllBytes(FilePath, encrypted);
        }
        catch (Exception e)
        {
            Debug.LogError($"[Session] Failed to save session: {e.Message}");
        }
    }

    // Layout: [32 bytes HMAC-SHA256][16 bytes IV][encrypted payload]
    // HMAC covers (IV + payload) — verified BEFORE decrypting, constant-time compare.
    // AES-CBC + PKCS7.
    private static byte[] Encrypt(string plainText)
    {
        byte[] iv = new byte[16];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(iv);

        byte[] cipher;
        using (var aes = Aes.Create())
        {
            aes.Key = GetAesKey();
            aes.IV = iv;
            using (var ms = new MemoryStream())
            using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                cs.Write(plainBytes, 0, plainBytes.Length);
                cs.FlushFinalBlock();
                cipher = ms.ToArray();
            }
        }

        // HMAC over IV + ciphertext (authenticate-then-decrypt).
        byte[] ivPlusCipher = new byte[16 + cipher.Length];
        Buffer.BlockCopy(iv, 0, ivPlusCipher, 0, 16);
        Buffer.BlockCopy(cipher, 0, ivPlusCipher, 16, cipher.Length);

        byte[] hmacTag;
        using (var hmac = new HMACSHA256(GetHmacKey()))
            hmacTag = hmac.ComputeHash(ivPlusCipher);

        byte[] result = new byte[32 + 16 + cipher.Length];
        Buffer.BlockCopy(hmacTag, 0, result, 0, 32);
        Buffer.BlockCopy(iv, 0, result, 32, 16);
        Buffer.BlockCopy(cipher, 0, result, 48, cipher.Length);
        return result;
    }

    private static string Decrypt(byte[] data)
    {
        if (data.Length < 32 + 16)
            throw new CryptographicException("Data too short");

        byte[] storedHmac = new byte[32];
        byte[] iv = new byte[16];
        byte[] cipher = new byte[data.Length - 32 - 16];
        Buffer.BlockCopy(data, 0, storedHmac, 0, 32);
        Buffer.BlockCopy(data, 32, iv, 0, 16);
        Buffer.BlockCopy(data, 48, cipher, 0, cipher.Length);

        // Recompute & verify HMAC FIRST — if this fails, nothing is decrypted at all.
        byte[] ivPlusCipher = new byte[16 + cipher.Length];
        Buffer.BlockCopy(iv, 0, ivPlusCipher, 0, 16);
        Buffer.BlockCopy(cipher, 0, ivPlusCipher, 16, cipher.Length);

        byte[] expectedHmac;
        using (var hmac = new HMACSHA256(GetHmacKey()))
            expectedHmac = hmac.ComputeHash(ivPlusCipher);

        if (!CryptographicEquals(storedHmac, expectedHmac))
            throw new CryptographicException("HMAC mismatch");

        using (var aes = Aes.Create())
        {
            aes.Key = GetAesKey();
            aes.IV = iv;
            using (var ms = new MemoryStream(cipher))
            using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
            using (var reader = new StreamReader(cs, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }

    /// <summary>Constant-time byte array comparison.</summary>
    private static bool CryptographicEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        int diff = 0;
        for (int i = 0; i < a.Length; i++)
            diff |= a[i] ^ b[i];
        return diff == 0;
    }
}

/// <summary>
/// Keeps a MonoBehaviour alive just long enough to finish the logout POST.
/// </summary>
internal class LogoutSender : MonoBehaviour
{
    private const string LogoutUrl = "https://game-backend.example/TS/logout.php";

    public void Send(int userId, string token)
    {
        StartCoroutine(DoLogout(userId, token));
    }

    private System.Collections.IEnumerator DoLogout(int userId, string token)
    {
        var form = new WWWForm();
        form.AddField("user_id", userId);
        form.AddField("token",   token);

        using (UnityEngine.Networking.UnityWebRequest req =
               UnityEngine.Networking.UnityWebRequest.Post(LogoutUrl, form))
        {
            req.timeout = 5;
            yield return req.SendWebRequest();
        }

        Destroy(gameObject);
    }
}
