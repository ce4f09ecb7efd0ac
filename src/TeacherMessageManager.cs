/*
 * Shows a randomly chosen teacher name and message in UI Text objects, and picks a new one every
 * messageDuration seconds. Start makes the first pick, and Update adds up frame time and picks
 * again. Each entry's chance is its probability divided by the sum of all probabilities. The
 * chosen entry writes its strings into its own text objects.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

[System.Serializable]
public class TeacherMessageObject
{
    public string teacherName;
    public string messageText;
    /// <summary>
    /// A relative weight; the weights need not sum to 1.
    /// </summary>
    public float probability;
    public GameObject nameTextObject;
    public GameObject messageTextObject;
}

public class TeacherMessageManager : MonoBehaviour
{
    public float messageDuration = 5f;
    public List<TeacherMessageObject> teacherMessages;
    /// <summary>
    /// Seconds since the last pick.
    /// </summary>
    private float timer = 0f;
    private TeacherMessageObject currentMessage;

    void Start()
    {
        SetRandomMessage();
    }

    void Update()
    {
        timer += Time.deltaTime;
        if (timer >= messageDuration)
        {
            SetRandomMessage();
            // Reset to zero, so time beyond messageDuration in that frame is dropped.
            timer = 0f;
        }
    }

    void SetRandomMessage()
    {
        float totalProbability = 0f;
        foreach (var message in teacherMessages)
        {
            totalProbability += message.probability;
        }

        // Example: weights 1 and 3 give a total of 4. If randomPoint is 2.5, the first check fails
        // and 1.5 remains, and 1.5 < 3 selects the second entry. If no entry matches, for example
        // with an empty list, currentMessage keeps its previous value.
        float randomPoint = Random.value * totalProbability;
        foreach (var message in teacherMessages)
        {
            if (randomPoint < message.probability)
            {
                currentMessage = message;
                break;
            }
            else
            {
                randomPoint -= message.probability;
            }
        }

        UpdateTextObjects();
    }

    /// <summary>
    /// The name and message are checked and set separately, so one missing object does not stop the
    /// other from updating.
    /// </summary>
    void UpdateTextObjects()
    {
        if (currentMessage != null)
        {
            if (currentMessage.nameTextObject != null)
            {
                Text nameText = currentMessage.nameTextObject.GetComponent<Text>();
                if (nameText != null)
                {
                    nameText.text = currentMessage.teacherName;
                }
                else
                {
                    Debug.LogError("Text компонент для имени не найден на объекте.");
                }
            }
            else
            {
                Debug.LogError("Объект для имени не назначен.");
            }

            if (currentMessage.messageTextObject != null)
            {
                Text messageText = currentMessage.messageTextObject.GetComponent<Text>();
                if (messageText != null)
                {
                    messageText.text = currentMessage.messageText;
                }
                else
                {
                    Debug.LogError("Text компонент для сообщения не найден на объекте.");
                }
            }
            else
            {
                Debug.LogError("Объект для сообщения не назначен.");
            }
        }
        else
        {
            Debug.LogError("Текущего сообщения нет.");
        }
    }
}
