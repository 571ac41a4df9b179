// Stand-in for Febucci Text Animator's typewriter: reveals its TMP text over frames, one character at a time.
using System;
using System.Text.RegularExpressions;
using Febucci.TextAnimatorCore.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.TextAnimatorForUnity
{
    public class TypewriterComponent : MonoBehaviour
    {
        /// <summary>
        /// Every character waits this fixed 0.03 s, while Febucci's typewriter takes its waits from
        /// its own settings.
        /// </summary>
        private const float CharacterDelay = 0.03f;
        private const int AllCharacters = 99999;

        public UnityEvent onTextShowed = new UnityEvent();
        public UnityEvent<CharacterData> onCharacterVisible = new UnityEvent<CharacterData>();

        [NonSerialized] private TextAnimator textAnimator;
        [NonSerialized] private bool showing;
        [NonSerialized] private int visible;
        [NonSerialized] private int total;
        [NonSerialized] private float timer;

        public TextAnimator TextAnimator => textAnimator ??= new TextAnimator(this);

        public void ShowText(string text)
        {
            showing = true;
            visible = 0;
            timer = 0f;
            SetText(text);
        }

        public void SkipTypewriter()
        {
            if (!showing) return;
            visible = total;
            Finish();
        }

        // Puts the text into the TMP text; rich-text tags count as no characters.
        internal void SetText(string text)
        {
            TMP_Text target = GetComponent<TMP_Text>();
            target.text = text;
            total = Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty).Length;
            visible = Math.Min(visible, total);
            target.maxVisibleCharacters = showing ? visible : AllCharacters;
        }

        private void Update()
        {
            if (!showing) return;

            timer += Time.deltaTime;
            while (visible < total && timer >= CharacterDelay)
            {
                timer -= CharacterDelay;
                visible++;
                GetComponent<TMP_Text>().maxVisibleCharacters = visible;
                // Passes an empty CharacterData, while Febucci's event carries the revealed
                // character's data.
                onCharacterVisible.Invoke(new CharacterData());
                if (!showing) return;
            }

            if (visible >= total) Finish();
        }

        private void Finish()
        {
            showing = false;
            GetComponent<TMP_Text>().maxVisibleCharacters = AllCharacters;
            onTextShowed.Invoke();
        }
    }

    public class TextAnimator
    {
        private readonly TypewriterComponent typewriter;

        internal TextAnimator(TypewriterComponent typewriter)
        {
            this.typewriter = typewriter;
        }

        /// Changes the text and keeps the typewriter's progress.
        public void SwapText(string text)
        {
            typewriter.SetText(text);
        }
    }
}
