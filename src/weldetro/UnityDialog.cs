/*
 * Drives a dialog panel's visibility and reports it to the host application. Show and Hide toggle
 * the GameObject and m_IsVisible, and report visibility through a displayDialog plugin event whose
 * arg1 is JSON of the dialog name and a 1 or 0 flag. Fades run as coroutines that ramp m_FadeImage
 * alpha between 0 and m_MaxFadeAlpha. A fade-in can report visibility when it completes, and a
 * fade-out ends by calling Hide. Mouse-over tints the main panel, and setting changes are pushed
 * to slider and switch children.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using weldetro.json;
using Unitycoding.UIWidgets;

namespace weldetro
{
  /// <summary>
  /// Update and the other Unity callbacks also run in the editor outside play mode.
  /// </summary>
  [ExecuteInEditMode]
  public class UnityDialog : Dialog, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
  {
    /// <summary>
    /// Overwritten in Initialise with this GameObject's own RectTransform.
    /// </summary>
    [SerializeField] private RectTransform m_RectTransform;
    /// <summary>
    /// Tinted by the mouse-over handlers: the same grey at alpha 0.8 while hovered and 0.5
    /// otherwise.
    /// </summary>
    [SerializeField] private Image m_MainPanel;
    /// <summary>
    /// The fade coroutines read and write its alpha without a null check, so it must be assigned
    /// before any fade.
    /// </summary>
    [SerializeField] private Image m_FadeImage;

    public override void OnMouseOver()
    {
      // The isMouseOver guard makes the tint change once per transition rather than every frame.
      if (!isMouseOver)
      {
        if (m_MainPanel)
        {
          m_MainPanel.color = new Color(0.13725491f, 0.13725491f, 0.13725491f, 0.8f);
        }
        isMouseOver = true;
      }
    }
    public override void OnMouseNotOver()
    {
      if (isMouseOver)
      {
        if (m_MainPanel)
        {
          m_MainPanel.color = new Color(0.13725491f, 0.13725491f, 0.13725491f, 0.5f);
        }
        isMouseOver = false;
      }
    }
    // UnityEngine.EventSystems.IPointerEnterHandler
    private void TriggerPointerEnter()
    {
    }
    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
      TriggerPointerEnter();
    }
    private void TriggerPointerExit()
    {
    }
    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
      TriggerPointerExit();
    }
    
    public override void Initialise()
    {
        // Unity only keeps root GameObjects across scene loads, so a dialog nested under a parent
        // follows its parent's lifetime.
        if (transform.parent == null)
        {
            DontDestroyOnLoad(gameObject);
        }
      m_RectTransform = gameObject.GetComponent<RectTransform>();
    }

    public override void Update()
    {
      // Reset is empty in this class, so each frame's work here is the mouse-over update.
      Reset();
      UpdateMouseOver();
    }

    public override void Show()
    {
      try
      {
        base.Show();
        // Activation must come before the fade, because Unity cannot start a coroutine on an
        // inactive GameObject.
        gameObject.SetActive(true);
        // Read after base.Show, this decides whether the fade-in or this method reports
        // visibility.
        bool wasVisible = visible;
        m_IsVisible = true;
        
        if (fadeOnShow)
        {
          // For a hidden dialog that fades, the coroutine sends displayDialog once the fade
          // completes, so nothing is sent here.
          if (!wasVisible)
          {
            StartCoroutine(FadeInCoroutine(fadeSpeed));
          }
          else
          {
            // The dialog is already visible and no fade restarts, so visibility is reported at
            // once.
            dialog_data dialogData = new dialog_data();
            dialogData.name = m_DialogName;
            dialogData.visible = 1;
            ApplicationManager applicationManager = ApplicationManager.instance;
            if (applicationManager)
            {
              PluginEvent pluginEvent = new PluginEvent();
              pluginEvent.arg1 = JsonUtility.ToJson(dialogData);
              applicationManager.SendPluginEvent("displayDialog", pluginEvent);
            }          
          }
        }
        else
        {
          dialog_data dialogData = new dialog_data();
          dialogData.name = m_DialogName;
          dialogData.visible = 1;
          ApplicationManager applicationManager = ApplicationManager.instance;
          if (applicationManager)
          {
            PluginEvent pluginEvent = new PluginEvent();
            pluginEvent.arg1 = JsonUtility.ToJson(dialogData);
            applicationManager.SendPluginEvent("displayDialog", pluginEvent);
          }          
        }
        UpdateVisiblity();
      
        UIManager.instance.UpdateFullscreenDialogFlag();
      }
      catch (Exception e)
      {
        // Errors are logged, not rethrown, so later steps such as UpdateFullscreenDialogFlag are
        // skipped for that call.
        Debug.LogException(e);
      }
    }

    public override void Hide()
    {
      try
      {
        base.Hide();
        gameObject.SetActive(false);
        m_IsVisible = false;
        
        dialog_data dialogData = new dialog_data();
        dialogData.name = m_DialogName;
        dialogData.visible = 0;
        ApplicationManager applicationManager = ApplicationManager.instance;
        if (applicationManager)
        {
          PluginEvent pluginEvent = new PluginEvent();
          pluginEvent.arg1 = JsonUtility.ToJson(dialogData);
          applicationManager.SendPluginEvent("displayDialog", pluginEvent);
        }          
        UpdateVisiblity();
        
                  Tooltip tooltip = UIManager.instance.tooltip;
          // The tooltip is closed only if something still references it, whereas CloseDialog
          // closes it whenever one exists.
          if (tooltip && tooltip.referenceCount > 0)
          {
            tooltip.Close();
          }

        UIManager.instance.UpdateFullscreenDialogFlag();
      }
      catch (Exception e)
      {
        Debug.LogException(e);
      }
    }

    public override void Reset()
    {
    }

    public void CloseDialog()
    {
      ApplicationManager applicationManager = ApplicationManager.instance;
      PluginEvent pluginEvent = new PluginEvent();
      // arg1 here is the raw m_DialogReference, not JSON as in displayDialog events.
      pluginEvent.arg1 = m_DialogReference;
      if (applicationManager)
      {
        applicationManager.SendPluginEvent("closeDialog", pluginEvent);
      }
      Tooltip tooltip = UIManager.instance.tooltip;
      if (tooltip)
      {
        tooltip.Close();
      }
      // Hide then sends displayDialog with visible 0, so the host receives closeDialog followed by
      // that event.
      Hide();
    }
    
    public void HandleSettingsChanged(string name, string value)
    {
      // Every child is scanned, and a child carrying both a slider and a switch with this name
      // gets both updated.
      List<GameObject> allChildren = Util.GetAllChildren(gameObject);
      foreach (GameObject child in allChildren)
      {
        SettingsSlider settingsSlider = child.GetComponent<SettingsSlider>();
        if (settingsSlider && settingsSlider.settingName == name)
        {
          settingsSlider.SetValue(value);
        }

        SettingsSwitch settingsSwitch = child.GetComponent<SettingsSwitch>();
        if (settingsSwitch && settingsSwitch.settingName == name)
        {
          bool boolValue = false;
          // bool.TryParse accepts true or false in any letter case; any other value leaves the
          // switch unchanged.
          if (bool.TryParse(value, out boolValue))
          {
            settingsSwitch.isOn = boolValue;
          }
        }
      }
    }
    
    public void ClickGotoMainMenu()
    {
      ApplicationManager applicationManager = ApplicationManager.instance;
      // Without an ApplicationManager the dialog stays open.
      if (applicationManager)
      {
        Hide();
        applicationManager.ClickGotoMainMenu();
      }
    }
    
    // fade in
    public void FadeIn()
    {
      bool wasVisible = visible;
      Show();

      // A dialog that fades on show is faded in by Show (when hidden), which reports it visible once
      // faded; any other dialog Show has reported visible already, so its fade here reports nothing.
      if (!fadeOnShow || !wasVisible)
      {
        // Cleared at the end of FadeInCoroutine; when fadeOnShow is set and the dialog was already
        // visible, no fade starts, so it is not set.
        isShowing = true;
      }
      if (!fadeOnShow)
      {
        StartCoroutine(FadeInCoroutine(fadeSpeed));
      }
    }

    // fade out
    public void FadeOut()
    {
      // Set before the coroutine starts and cleared after its closing Hide call.
      isHiding = true;
      StartCoroutine(FadeOutCoroutine(fadeSpeed));
    }

    public IEnumerator FadeInCoroutine(float speed)
    {
      Color col = m_FadeImage.color;
      col.a = 0;
      m_FadeImage.color = col;
      // Alpha rises by deltaTime times speed each frame and is not clamped. With speed 2 at 60 fps
      // it gains about 0.033 per frame, so it reaches an m_MaxFadeAlpha of 1 after about 30 frames
      // and may overshoot it. speed must be positive for the loop to end, and an m_MaxFadeAlpha of
      // 0 or less skips the loop and its report.
      while (col.a < m_MaxFadeAlpha)
      {
        col.a += Time.deltaTime * speed;
        m_FadeImage.color = col;
        yield return null;
        // report the dialog as visible once fully faded in, where Show left the report to the fade
        if (fadeOnShow && col.a >= m_MaxFadeAlpha)
        {
          // The loop exits on this same condition, so the report is sent at most once per fade.
          dialog_data dialogData = new dialog_data();
          dialogData.name = m_DialogName;
          dialogData.visible = 1;
          ApplicationManager applicationManager = ApplicationManager.instance;
          if (applicationManager)
          {
            PluginEvent pluginEvent = new PluginEvent();
            pluginEvent.arg1 = JsonUtility.ToJson(dialogData);
            applicationManager.SendPluginEvent("displayDialog", pluginEvent);
          }          
        }
      }
      isShowing = false;
    }

    public IEnumerator FadeOutCoroutine(float speed)
    {
      Color col = m_FadeImage.color;
      col.a = m_MaxFadeAlpha;
      m_FadeImage.color = col;
      // Mirrors the fade-in from m_MaxFadeAlpha down to zero or slightly below. Hide then
      // deactivates the dialog and reports it hidden.
      while (col.a > 0)
      {
        col.a -= Time.deltaTime * speed;
        m_FadeImage.color = col;
        yield return null;
      }
      Hide();
      isHiding = false;
    }

  }
}
