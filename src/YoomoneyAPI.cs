/*
 * Requests an OAuth access token with the client-credentials grant once on Start. The client ID
 * and secret are posted as form fields to the token endpoint, and the outcome is logged as either
 * success or the request error.
 */
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Accounts;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public class YoomoneyAPI : MonoBehaviour
{
    private string clientId = "YOUR_CLIENT_ID";
    private string clientSecret = "YOUR_CLIENT_SECRET";
    private string tokenUrl = "https://api.yoomoney.ru/oauth/token";

    void Start()
    {
        StartCoroutine(GetAccessToken());
    }

    IEnumerator GetAccessToken()
    {
        WWWForm form = new WWWForm();
        form.AddField("grant_type", "client_credentials");
        form.AddField("client_id", clientId);
        form.AddField("client_secret", clientSecret);

        using (UnityWebRequest request = UnityWebRequest.Post(tokenUrl, form))
        {
            // Yields until the request finishes; the using block disposes the request once the
            // coroutine moves past it.
            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                string response = request.downloadHandler.text;
                Debug.Log("Access token received.");
            }
            else
            {
                Debug.LogError("Error: " + request.error);
            }
        }
    }
}
