// Stand-in for the Unity engine's UI graphics and TextMeshPro text (see README.md): components that keep what is set on them; nothing is drawn.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : Behaviour
    {
        internal Color m_color = Color.white;
        internal Material m_material;
        internal bool m_raycastTarget = true;

        public virtual Color color { get => m_color; set => m_color = value; }
        public virtual Material material { get => m_material; set => m_material = value; }
        public bool raycastTarget { get => m_raycastTarget; set => m_raycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => m_color.a = alpha;
    }

    public class MaskableGraphic : Graphic
    {
        internal bool m_maskable = true;
        public bool maskable { get => m_maskable; set => m_maskable = value; }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        internal Sprite m_sprite;
        internal Sprite m_overrideSprite;
        internal Type m_type = Type.Simple;
        internal bool m_preserveAspect;
        internal float m_fillAmount = 1f;

        public Sprite sprite { get => m_sprite; set => m_sprite = value; }
        public Sprite overrideSprite { get => m_overrideSprite != null ? m_overrideSprite : m_sprite; set => m_overrideSprite = value; }
        public Type type { get => m_type; set => m_type = value; }
        public bool preserveAspect { get => m_preserveAspect; set => m_preserveAspect = value; }
        public float fillAmount { get => m_fillAmount; set => m_fillAmount = Mathf.Clamp01(value); }
        public Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        internal Texture m_texture;
        public Texture texture { get => m_texture; set => m_texture = value; }
    }

    public class Text : MaskableGraphic
    {
        internal string m_text = "";
        internal int m_fontSize = 14;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public int fontSize { get => m_fontSize; set => m_fontSize = value; }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public abstract class TMP_Text : MaskableGraphic
    {
        internal string m_text = "";
        internal float m_fontSize = 36f;
        internal bool m_enableAutoSizing;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public void SetText(string sourceText) => text = sourceText;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
