/*
 * SoundAudition loads every file in the archive's SNDS directory once in Start and keeps the clips
 * that decoded. Update lets the arrow and page keys move through those clips, shows the current
 * clip's name and index, and plays the selected clip when Space is pressed.
 */
using MWImporter;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class SoundAudition : MonoBehaviour
{
    public AudioClip[] audioClips;
    [SerializeField]
    private TextMesh text;
    private AudioSource audioSource;
    private int soundIndex;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        string[] sndFileList = MWArchive.Instance.ListDirectory("SNDS");
        List<AudioClip> clips = new List<AudioClip>();
        for (int i = 0; i < sndFileList.Length; i++)
        {
            MWSFLFile sndFile = MWArchive.Instance.Load<MWSFLFile>("SNDS/" + sndFileList[i]);
            // Files that yield no clip are dropped, so a clip's index can differ from its file's
            // position in the directory listing.
            if (sndFile != null && sndFile.audioClip != null)
                clips.Add(sndFile.audioClip);
        }
        audioClips = clips.ToArray();
        audioSource = gameObject.GetComponent<AudioSource>();
    }

    // Update is called once per frame
    void Update()
    {
        bool needUpdate = false;
        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            soundIndex++;
            needUpdate = true;
        }
        else if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            soundIndex--;
            needUpdate = true;
        }
        else if (Input.GetKeyDown(KeyCode.PageDown))
        {
            soundIndex += 10;
            needUpdate = true;
        }
        else if (Input.GetKeyDown(KeyCode.PageUp))
        {
            soundIndex -= 10;
            needUpdate = true;
        }
        if (soundIndex < 0)
        {
            // C# % keeps the sign, so this wraps from the end. With 12 clips, PageUp from 3 gives
            // -7, and 12 + (-7 % 12) = 5. At -12, the result is 12, which the next check turns
            // into 0.
            soundIndex = audioClips.Length + soundIndex % audioClips.Length;
            needUpdate = true;
        }
        if (soundIndex >= audioClips.Length)
        {
            // With 12 clips, PageDown from 8 gives 18, which becomes 6.
            soundIndex %= audioClips.Length;
            needUpdate = true;
        }
        text.text = "Sound File: " + audioClips[soundIndex].name;
        text.text += "\n Index: " + soundIndex;
        // Browsing only changes the selection. Space sets the current clip on the source and
        // restarts playback.
        if (Input.GetKeyDown(KeyCode.Space))
        {
            audioSource.clip = audioClips[soundIndex];
            audioSource.Play();
        }
    }
}
