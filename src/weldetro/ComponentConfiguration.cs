/*
 * Component configuration dialog that exposes its buttons and info components to other code; the
 * pinion panel uses componentInfo to refresh. It hides itself on every frame in which a fullscreen
 * dialog is displayed.
 */
using UnityEngine;
using UnityEngine.UI;
using weldetro;

namespace weldetro
{
    public class ComponentConfiguration : UIDialog
    {
        [SerializeField] private ComponentConfigButtons m_ComponentConfigButtons = null;
        [SerializeField] private ComponentInfo m_ComponentInfo = null;

        public ComponentConfigButtons componentConfigButtons
        {
            get { return m_ComponentConfigButtons; }
        }

        public ComponentInfo componentInfo
        {
            get { return m_ComponentInfo; }
        }

        public override void Start()
        {
        }

        public override void Update()
        {
            ApplicationManager applicationManager = ApplicationManager.instance;
            UIManager uiManager = UIManager.instance;
            // Checked every frame, so the dialog hides again if it is shown while the fullscreen
            // flag is still set.
            if (uiManager.isFullscreenDialogDisplayed == true)
            {
                dialog.Hide();
            }
        }
    }
}
