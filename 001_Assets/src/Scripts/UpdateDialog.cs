/*
 * Drives one update dialog panel. Start hides it and wires the two buttons. Each Show method fills
 * the version line and button labels in the language chosen by the Langvich dropdown, stores the
 * link and opens the panel. The download button opens the stored link and hides the panel again.
 * The Show methods differ only in where their texts come from: ShowUpdateAvailable uses literal
 * strings, and the others call Localization.StringTable methods.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class UpdateDialog : MonoBehaviour
{    public GameObject dialogPanel; // Это панель диалога, которую мы хотим отобразить
    public TextMeshProUGUI versionText; // Это текстовое поле на панели диалога, куда будет выводиться версия приложения
    public Button downloadButton;//кнопка скачать
    public Button cancelButton;//кнопка Отменить
public Dropdown Langvich;
    /// <summary>
    /// Holds the Link from the latest Show call, which the download handler opens.
    /// </summary>
    string downloadURL;

/// <summary>
/// Dropdown value 0 picks Russian text and 1 English. Any other value leaves the previous texts in
/// place but still stores the link and shows the panel.
/// </summary>
public void ShowUpdateAvailable(string Version, string Link){
      if(Langvich.value==0){
      versionText.text = "Доступно обновление: версия " + Version;
      // GetComponentInChildren takes the first TextMeshProUGUI on the button or beneath it, so
      // each button needs a TMP label.
      downloadButton.GetComponentInChildren<TextMeshProUGUI>().text = "Обновить";
      cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = "Отменить";
    }
      if(Langvich.value==1){
      versionText.text = "Update Available: version " + Version;
      downloadButton.GetComponentInChildren<TextMeshProUGUI>().text = "Update";
      cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = "Cancel";
    }

        downloadURL=Link;
        dialogPanel.SetActive(true);
}
    void OnDownloadButtonClicked() // Обработчик события нажатия кнопки "Скачать"
    {
        // Opens the stored link with the platform's default handler, then hides the panel.
        Application.OpenURL(downloadURL);
        dialogPanel.SetActive(false); // Скрываем панель диалога
    }

    void OnCancelButtonClicked() // Обработчик события нажатия кнопки "Отменить"
    {
        // Скрываем панель диалога
        dialogPanel.SetActive(false);
    }

/// <summary>
/// Same flow as ShowUpdateAvailable: value 0 uses the first three StringTable texts, value 1 the
/// next three, and Version is appended to the first text of each.
/// </summary>
public void ShowUpdatePrompt(string Version, string Link){
      if(Langvich.value==0){
      versionText.text = Localization.StringTable.feq() + Version;
      downloadButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fer();
      cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fes();
    }
      if(Langvich.value==1){
       versionText.text = Localization.StringTable.fet() + Version;
      downloadButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.feu();
      cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fev();
    }
        downloadURL=Link;
        dialogPanel.SetActive(true);
}
    
public void ShowUpdateInfo(string Version,string Link){
      if(Langvich.value==0){
      versionText.text = Localization.StringTable.fee() + Version;
      downloadButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fef();
      cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.feg();
     }
      if(Langvich.value==1){
      versionText.text = Localization.StringTable.feh() + Version;
      downloadButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fei();
      cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fej();
    }
        downloadURL=Link;
        dialogPanel.SetActive(true);
}
  

    /// <summary>
    /// Hides the panel at startup, so a Show call made before this Start runs would be hidden
    /// again.
    /// </summary>
    void Start()
    {
        dialogPanel.SetActive(false);
        downloadButton.onClick.AddListener(OnDownloadButtonClicked);
        cancelButton.onClick.AddListener(OnCancelButtonClicked);


    }

/// <summary>
/// Like the other Show methods, this only sets texts, stores the link and opens the panel; the
/// chosen strings are the only difference.
/// </summary>
public void ShowUpdateError(string Version, string Link){
      if(Langvich.value==0){
      versionText.text = Localization.StringTable.fdy() + Version;
      downloadButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fdz();
      cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fea();
    }
      if(Langvich.value==1){
      versionText.text = Localization.StringTable.feb() + Version;
      downloadButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fec();
      cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fed();
    }
        downloadURL=Link;
        dialogPanel.SetActive(true);
}

public void ShowUpdateWarning(string Version, string Link){
      if(Langvich.value==0){
      versionText.text = Localization.StringTable.few() + Version;
      downloadButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fex();
      cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.fey();
    }
      if(Langvich.value==1){
      versionText.text = Localization.StringTable.fez() + Version;
      downloadButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.ffa();
      cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.StringTable.ffb();
    }
        downloadURL=Link;
        dialogPanel.SetActive(true);
}

}
