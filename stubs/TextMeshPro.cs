// Stand-in for TextMeshPro's input field, which holds the text of the terminal's screen.
namespace TMPro;

public class TMP_InputField
{
    public string text = "";
}
