/*
 * RailRestaurant lets players write a short name on a carriage's board. SetText, called back by
 * the text input, cleans the words and sends them as an RPC through the carriage's ZNetView.
 * OnWords stores them in the ZDO only on the owner. Words and GetText read the stored value back.
 * Start has to register the RPC before any words can be stored.
 */
using UnityEngine;

namespace Belvodex;

public class RailRestaurant : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
  public const string Key = "bf_cafe";  // a word the builder writes on the board
  public const string Default = "Restaurant";
  public const int MaxLength = 30;

  private const string Rpc = "bf_cafe";

  private ZNetView? m_nview;

  private void Start()
  {
    m_nview = GetComponent<ZNetView>();
    // the handler is only registered when the view is valid
    if (m_nview != null && m_nview.IsValid())
      m_nview.Register<string>(Rpc, OnWords);
  }

  // the owner stores the words, and they travel to every client that has the carriage loaded
  private void OnWords(long sender, string text)
  {
    // on any other client the message is ignored, and the text is cleaned again here before it is
    // stored
    if (m_nview!.IsOwner())
      m_nview.GetZDO().Set(Key, Clean(text));
  }

  private static string Clean(string text)
  {
    text = (text ?? "").Trim();
    // e.g. 35 characters left after trimming keep only the first 30
    return text.Length <= MaxLength ? text : text.Substring(0, MaxLength);
  }

  public static string Words(ZNetView? nview)
  {
    string words = nview != null && nview.IsValid() ? nview.GetZDO().GetString(Key, "") : "";
    // an empty or missing value shows as "Restaurant"
    return !string.IsNullOrEmpty(words) ? words : Default;
  }

  public string GetText()
  {
    return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(Key, "") : "";
  }

  public void SetText(string text)
  {
    if (m_nview != null && m_nview.IsValid())
      m_nview.InvokeRPC(Rpc, Clean(text));
  }

  public string GetHoverText()
  {
    return Text.Get("hover_restaurant", ("words", Words(m_nview))) + "\n" +
        Text.Get("action_write_board") + "\n" + Text.Get("action_couple");
  }

  public string GetHoverName()
  {
    return Text.Get("piece_restaurant");
  }

  public float GetHoverOffset()
  {
    return 0f;
  }

  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    if (hold)
      return false;
    // alt couples or uncouples, and this runs before the view check
    if (alt)
      return Coupling.Toggle(GetComponent<ZNetView>(), user);
    if (m_nview == null || !m_nview.IsValid())
      return false;
    TextInput.instance.RequestText(this, Text.Get("input_board"), MaxLength);
    return true;
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item)
  {
    return false;
  }
}
