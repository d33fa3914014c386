/*
 * Pairs a light-skin colour with a dark (pro) skin colour. It picks between them each time it is
 * read, according to the editor skin active at that moment. The implicit conversion lets it be
 * passed wherever a Color is expected.
 */
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix {
    class SkinnedColor {
        private readonly Color _normalColor;
        private readonly Color _proColor;

        /// <summary>
        /// The first argument is shown on the light skin and the second on the pro skin.
        /// </summary>
        public SkinnedColor(Color perColor, Color proColor) {
            _normalColor = perColor;
            _proColor = proColor;
        }

        /// <summary>
        /// One colour used for both skins.
        /// </summary>
        public SkinnedColor(Color color) {
            _normalColor = color;
            _proColor = color;
        }

        public Color Color {
            get {
                return EditorGUIUtility.isProSkin
                    ? _proColor
                    : _normalColor;
            }
        }

        public static implicit operator Color(SkinnedColor colorSkin) {
            return colorSkin.Color;
        }
    }
}
