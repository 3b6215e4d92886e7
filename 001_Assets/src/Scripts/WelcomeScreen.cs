/*
 * Shows the welcome panel at Start unless the PlayerPrefs int "ru" holds something other than 1.
 * Its button handlers either switch the panel between its Russian and English text objects with a
 * matching language label, or hide the panel while writing 0 to a PlayerPrefs key.
 */
using TMPro;
using UnityEngine;

public class WelcomeScreen : MonoBehaviour
{
    public GameObject welcomePanel;       // Это панель Welcome, которую мы хотим отобразить только при первом входе в приложение
    private const string ShowWelcomeWindowKey = "ShowWelcomeWindow";

    public GameObject RusText;
    public GameObject EngText;
    public TextMeshProUGUI BtnLangvich;

    void Start()
    {
        // Проверяем, нужно ли отобразить панель Welcome
        if (PlayerPrefs.GetInt("ru", 1) == 1)
        {
            welcomePanel.SetActive(true);
        }
        else
        {
            // Если нет, скрываем панель
            welcomePanel.SetActive(false);
        }
    }

    public void ShowEnglishIntro(){
    
    RusText.SetActive(false);
    EngText.SetActive(true);
    BtnLangvich.text = Localization.StringTable.ffe();
    }
    
/// <summary>
/// Start reads only the "ru" key. This handler and the others that write to a StringTable key hide
/// the panel now, but change later launches only if that key is "ru".
/// </summary>
public void DontShowAgain()
    {
        PlayerPrefs.SetInt(Localization.StringTable.fff(), 0);
        welcomePanel.SetActive(false);
    }
    
public void ShowEnglishPage(){
    
    RusText.SetActive(false);
    EngText.SetActive(true);
    BtnLangvich.text = Localization.StringTable.ffg(); 
    }
    
public void EngAgrement(){
    
    RusText.SetActive(false);
    EngText.SetActive(true);
    BtnLangvich.text = "English";
    }
  public void ShowEnglishTerms(){
     RusText.SetActive(false);
    EngText.SetActive(true);
    BtnLangvich.text = Localization.StringTable.ffi();
    }
  public void DeclineAgreement(){
        PlayerPrefs.SetInt(Localization.StringTable.ffj(), 0);
        welcomePanel.SetActive(false);
    }
  public void AcceptAgreement(){
        PlayerPrefs.SetInt(Localization.StringTable.ffk(), 0);
        welcomePanel.SetActive(false);
    }
  public void ShowEnglishPrivacy(){
     RusText.SetActive(false);
    EngText.SetActive(true);
    BtnLangvich.text = Localization.StringTable.ffl();
    }
public void RusAgrement(){
     RusText.SetActive(true);
    EngText.SetActive(false);
    BtnLangvich.text = "Русский";
    }
/// <summary>
/// Writing 0 to "ru" keeps the panel hidden on later launches.
/// </summary>
public void OnCloseButtonPressed()
    {
        PlayerPrefs.SetInt("ru", 0);
        welcomePanel.SetActive(false);
    }
public void SkipWelcome(){
        PlayerPrefs.SetInt(Localization.StringTable.ffn(), 0);
        welcomePanel.SetActive(false);
    }
}
