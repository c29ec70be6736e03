// Stand-in for UnityEngine.UI's Graphic and RawImage: plain data on a RectTransform, nothing is drawn.
namespace UnityEngine.UI;

public abstract class Graphic : MonoBehaviour
{
    public virtual Color color { get; set; } = Color.white;
    public virtual Material material { get; set; }
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
    public Canvas canvas => GetComponentInParent<Canvas>(true);
}

public abstract class MaskableGraphic : Graphic
{
}

public class RawImage : MaskableGraphic
{
    public Texture texture { get; set; }
}
