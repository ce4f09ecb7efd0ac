/*
 * Saved skin instance record: instance, template and new-flag integers.
 */
namespace TallaFen.TS.Items
{
    [System.Serializable]
    public class SkinData
    {
        public int instanceId;
        public int templateId;
        public int isNew;
    }
}
