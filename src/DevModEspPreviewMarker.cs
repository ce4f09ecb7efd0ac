/*
 * Empty component with no members, attachable only as a tag.
 */
using UnityEngine;

public class DevModEspPreviewMarker : MonoBehaviour
{
}
