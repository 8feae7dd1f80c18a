/*
 * Plain data holder carrying two string identifiers and a string array, each property reading or
 * writing its field unchecked.
 */
namespace MiveNia
{
  public class RedactionServiceCreateMarkupBurnerRequestWithOptParamsInput  {
private string documentFileIdValue;
public string documentFileId { get { return documentFileIdValue; } set { documentFileIdValue = value; } }
private string markupFileIdValue;
public string markupFileId { get { return markupFileIdValue; } set { markupFileIdValue = value; } }
/// <summary>
/// The setter keeps the caller's array reference, so later changes to that array show through this
/// property; null is accepted.
/// </summary>
private string[] removeFormFieldsValue;
public string[] removeFormFields { get { return removeFormFieldsValue; } set { removeFormFieldsValue = value; } }
}

}
