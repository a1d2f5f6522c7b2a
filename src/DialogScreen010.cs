using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    // A rendered modal dialog: one message and its action buttons. The review accessors expose
    // what a fixture reads and clicks.
    public class DialogScreen010 : MonoBehaviour
    {
        Text message;
        readonly List<Button> buttons = new List<Button>();

        /// <summary>
        /// The one-line wire form of a dialog request: its kind, a colon, then the text.
        /// </summary>
        public static string ToWire010(string kind, string text) => kind + ":" + text;

        public Text MessageTextForReview010() => message;

        public List<string> ButtonTextsForReview010() => buttons.ConvertAll(b => b.GetComponentInChildren<Text>().text);

        public List<Button> GetButtonsForReview010() => buttons;
    }
}
