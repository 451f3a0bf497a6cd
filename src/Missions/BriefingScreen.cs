/*
 * Shows a mission briefing one character at a time. Awake loads the text from the mission's BRF1
 * BWD file, turns its markers into TextMeshPro tags and splits it into a briefing part and a
 * situation part. The situation button swaps between the two parts and restarts the reveal, and
 * Update shows one more character every characterRevealTime seconds. The launch button loads scene
 * 2 only while a Manager object exists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

using TMPro;
using MWImporter;
using MWImporter.BWD;

public class BriefingScreen : MonoBehaviour
{

    public string bwdFile = "PINK";

    public MWBWDFile bwd;

    public TMP_Text briefingText;

    public string briefing;
    public string situation;

    private GameObject manager;
    private BaseBWD baseBWD;

    private bool showSituation = false;

    public float characterRevealTime = 0.05f;
    public int totalVisibleCharacters = 0;

    public int counter = 0;
    public int visibleCount = 0;
    public float t = 0.0f;

    private AudioSource audio;

    void Awake() {

        // Retrieve the attached AudioSource component
        audio = gameObject.GetComponent<AudioSource>();

        MWArchive mwa = MWArchive.Instance;
        mwa.Open(GameFiles.Prj);

        manager = GameObject.Find("Manager");
        if (manager == null) return;
        baseBWD = manager.GetComponent<BaseBWD>();

        // The file name is the Manager's baseBWD prefix followed by BRF1.BWD, loaded in upper case
        // from under BWD/.
        bwdFile = baseBWD.baseBWD + "BRF1.BWD";

        bwd = mwa.Load<MWBWDFile>("BWD/" + bwdFile.ToUpper());
        List<BWDOrdr> ordrs = bwd.GetTagsInChildren<BWDOrdr>();
        briefing = ordrs[0].briefing;

        GameObject go = GameObject.Find("Briefing (TMP)");

        // %c opens centred text, %n closes it and starts a left-aligned line, and %t becomes a
        // tab.
        briefing = briefing.Replace("%c", "<align=\"center\">");
        briefing = briefing.Replace("%n", "</align>\n<align=\"left\">");
        briefing = briefing.Replace("%t", "\t");

        string[] parts = briefing.Split(new string[] { "%s" },
             System.StringSplitOptions.None);

        // The text needs at least one %s: what comes before the first one is the briefing, and the
        // piece right after it is the situation.
        briefing = parts[0];
        situation = parts[1];

        briefingText.text = briefing;
        totalVisibleCharacters = briefingText.textInfo.characterCount;

    }

    public void SituationButton() {

        showSituation = !showSituation;

        if (showSituation) {
            briefingText.text = situation;
        } else {
            briefingText.text = briefing;
        }

        counter = 0;
        visibleCount = 0;
        t = 0.0f;
        totalVisibleCharacters = briefingText.textInfo.characterCount;
        // Play the audio clip
        audio.Play();

    }

    public void LaunchButton() {
        if(GameObject.Find("Manager")!=null)
            SceneManager.LoadScene(2);
    }
        
    void Update()
    {

        totalVisibleCharacters = briefingText.textInfo.characterCount;

        briefingText.ForceMeshUpdate(false, false);
        t += Time.deltaTime;

        // Each whole characterRevealTime held in t reveals one more character, and the remainder
        // carries over. With 0.05 s steps and a 0.12 s frame, two steps run and 0.02 s is left.
        // The first step sets visibleCount to 0, because counter starts at 0.
        while ((t >= characterRevealTime)
            && (visibleCount < totalVisibleCharacters)) {
            visibleCount = counter % (totalVisibleCharacters + 1);
            briefingText.maxVisibleCharacters = visibleCount;
            counter += 1;
            t -= characterRevealTime;
        }
    }
}
