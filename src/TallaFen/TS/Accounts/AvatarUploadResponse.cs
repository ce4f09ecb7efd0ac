/*
 * Field names keep the reply's snake_case keys, so a serializer that matches by name can fill each
 * one.
 */
using System;

namespace TallaFen.TS.Accounts
{
    /// <summary>Ответ set_profile_image.php: {status, image_url, avatar_version, message}.</summary>
    [Serializable]
    public class AvatarUploadResponse
    {
        public string status;
        public string image_url;
        public int avatar_version;
        public string message;
    }
}
