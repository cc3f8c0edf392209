using System.Collections;
using UnityEngine;

/// <summary>
/// Loads a Facebook user's picture; the address format takes the user's id.
/// </summary>
public class FBTexture : MonoBehaviour
{
	public string addressFormat = "https://graph.facebook.com/{0}/picture";
	public Texture2D texture;

	public void DownloadTexture(string facebookId)
	{
		StartCoroutine(Download(string.Format(addressFormat, facebookId)));
	}

	private IEnumerator Download(string url)
	{
		WWW www = new WWW(url);
		yield return www;
		if (string.IsNullOrEmpty(www.error))
			texture = www.texture;
	}
}
