/*
 * Loads a texture into a RawImage on demand. Each public Load method builds a LoadRequest from a
 * StringTable value and hands it to a new ResourceFetcher. The string passed back to the fetcher's
 * callback becomes the path of a texture web request, which runs as a coroutine on this component.
 */
using Localization;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class ImageLoader : MonoBehaviour
{

    /// <summary>
    /// Shared by every loader, so whichever download completes last sets the texture shown.
    /// </summary>
    public RawImage rawImage;

    public void LoadFirstImage()
    {
        LoadRequest request = new LoadRequest();
        request.kai = StringTable.b();
        request.kaj = 0;
        // The callback starts the coroutine on this component, so the component must still be
        // active when the callback runs.
        new ResourceFetcher().gcc(request, (x) => StartCoroutine(LoadImage(x)));
    }

    public void LoadSecondImage()
    {
        LoadRequest request = new LoadRequest();
        request.kai = StringTable.c();
        request.kaj = 0;
        new ResourceFetcher().gcc(request, (x) => StartCoroutine(LoadImage(x)));
    }

    public void LoadThirdImage()
    {
        LoadRequest request = new LoadRequest();
        request.kai = StringTable.d();
        request.kaj = 0;
        new ResourceFetcher().gcc(request, (x) => StartCoroutine(LoadImage(x)));
    }

    public void LoadFourthImage()
    {
        LoadRequest request = new LoadRequest();
        request.kai = StringTable.e();
        request.kaj = 0;
        new ResourceFetcher().gcc(request, (x) => StartCoroutine(LoadImage(x)));
    }
    IEnumerator LoadImage(string path)
    {
        using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(path))
        {
            // Suspends the coroutine until the request completes, so the texture is read only
            // after the download ends.
            yield return www.SendWebRequest();
            rawImage.texture = DownloadHandlerTexture.GetContent(www);
        }
    }

    /// <summary>
    /// Same flow as the other loaders, differing only in the StringTable value used.
    /// </summary>
    public void LoadFifthImage()
    {
        LoadRequest request = new LoadRequest();
        request.kai = StringTable.f();
        request.kaj = 0;
        new ResourceFetcher().gcc(request, (x) => StartCoroutine(LoadImage(x)));
    }
}
