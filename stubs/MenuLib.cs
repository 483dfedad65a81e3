// Stand-in for MenuLib: a popup page with buttons. Open pages are kept in a list, so the host can show
// them and press their buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MenuLib
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "MenuLib";
    }

    public static class MenuAPI
    {
        public static REPOPopupPage CreateREPOPopupPage(string headerText)
        {
            var page = new GameObject("Menu Page " + headerText).AddComponent<REPOPopupPage>();
            page.headerText = headerText;
            return page;
        }

        public static REPOButton CreateREPOButton(string buttonText, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var go = new GameObject("Menu Button - " + buttonText);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(localPosition.x, localPosition.y, 0f);
            var button = go.AddComponent<REPOButton>();
            button.labelText = buttonText;
            button.onClick = onClick;
            return button;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOPopupPage : MonoBehaviour
    {
        public static readonly List<REPOPopupPage> OpenPages = new List<REPOPopupPage>();
        public string headerText;

        public REPOButton[] Buttons => GetComponentsInChildren<REPOButton>(true);

        /// <summary>
        /// In this stub opening a page only adds it to OpenPages and ignores openOnTop, and nothing
        /// is drawn, whereas MenuLib shows the page on screen.
        /// </summary>
        public void OpenPage(bool openOnTop)
        {
            if (!OpenPages.Contains(this)) OpenPages.Add(this);
        }

        /// <summary>
        /// closePagesAddedOnTop is ignored here; only this page is removed and destroyed.
        /// </summary>
        public void ClosePage(bool closePagesAddedOnTop)
        {
            OpenPages.Remove(this);
            Destroy(gameObject);
        }

        private void OnDestroy() => OpenPages.Remove(this);
    }

    public class REPOButton : MonoBehaviour
    {
        public string labelText;
        public Action onClick;
    }
}
