/*
 * The fields of one form as a browser would post them: inputs, checked radios and checkboxes,
 * selects and textareas. The posters set and choose them, then post them url-encoded in the
 * page's encoding. A defaultIndex of -1 leaves a field as it is when no option fits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Openlab.Utils.Html;

namespace HouseClient
{
    /// <summary>
    /// One posted pair. Ele is the element it came from, or null for a field added by name, and
    /// SetFieldValue matches on it.
    /// </summary>
    public class TextField
    {
        public string Name;
        public string FieldValue;
        public HtmlElement Ele;
    }

    public class HousePostWebPage
    {
        /// <summary>
        /// Fields are kept in the order they were added, which is the order GetPostData writes
        /// them. A name may appear more than once, as for several checked checkboxes.
        /// </summary>
        private List<TextField> fields = new List<TextField>();

        /// <summary>The form the fields came from, or null for a page built field by field.</summary>
        public HtmlElement Form { get; private set; }

        /// <summary>The first form of the page.</summary>
        public static HousePostWebPage Create(string html)
        {
            // With no form, the page has no fields and Form stays null, but SetValue can still
            // build the post field by field.
            HousePostWebPage page = new HousePostWebPage();
            List<HtmlElement> forms = HtmlDocument.Create(html).GetElementsByTagName("form");
            if (forms.Count == 0)
            {
                return page;
            }
            page.Form = forms[0];
            // Descendants reaches nested elements too, so inputs inside tables or divs are found.
            // Text and comment nodes have no name attribute and are skipped.
            foreach (HtmlAgilityPack.HtmlNode node in page.Form.Node.Descendants())
            {
                HtmlElement ele = new HtmlElement(node);
                // The type defaults to text, so an input without a type is posted like a text box.
                // It is lowercased so that Checkbox matches checkbox.
                string type = ele.GetAttributeString("type", "text").ToLower();
                string name = ele.GetAttributeString("name", string.Empty);
                if (name.Length == 0)
                {
                    continue;
                }
                if (node.Name == "textarea")
                {
                    page.Add(name, ele.Text, ele);
                }
                else if (node.Name == "select")
                {
                    List<HtmlElement> options = ele.GetElementsByTagName("option");
                    // As in a browser, the option marked selected is posted, else the first one; a
                    // select with no options posts an empty value.
                    HtmlElement selected = options.Find(o => o.Node.Attributes.Contains("selected"));
                    if (selected == null && options.Count > 0)
                    {
                        selected = options[0];
                    }
                    page.Add(name, selected == null ? string.Empty : OptionValue(selected), ele);
                }
                else if (node.Name == "input" && type != "submit" && type != "button" && type != "reset" && type != "image" && type != "file"
                    && ((type != "radio" && type != "checkbox") || node.Attributes.Contains("checked")))
                {
                    // Submit, button, reset, image and file inputs are left out, and so are
                    // unchecked radios and checkboxes. A checked one without a value posts on.
                    page.Add(name, ele.GetAttributeString("value", type == "checkbox" || type == "radio" ? "on" : string.Empty), ele);
                }
            }
            return page;
        }

        public static string GetFormHtmlByIndex(string html, int index)
        {
            // Index 0 is the form that Create reads; an index past the last form throws.
            return HtmlDocument.Create(html).GetElementsByTagName("form")[index].Node.OuterHtml;
        }

        private static string OptionValue(HtmlElement option)
        {
            // Without a value attribute, an option posts its decoded text, untrimmed, as a browser
            // does.
            return option.GetAttributeString("value", option.Text);
        }

        private void Add(string name, string value, HtmlElement ele)
        {
            fields.Add(new TextField { Name = name, FieldValue = value, Ele = ele });
        }

        public TextField GetFieldByName(string name)
        {
            return fields.Find(f => f.Name == name);
        }

        public void SetValue(string name, string value)
        {
            // Only the first field of that name changes. A name not yet present is appended with
            // no element.
            TextField field = GetFieldByName(name);
            if (field == null)
            {
                Add(name, value, null);
            }
            else
            {
                field.FieldValue = value;
            }
        }

        public void Remove(string name)
        {
            // Removes every field with the name, as SelectedCheckboxByNextText needs before it
            // re-adds the checked boxes.
            fields.RemoveAll(f => f.Name == name);
        }

        public void SetFieldValue(HtmlElement ele, string value)
        {
            // The match is by Node, not by reference, because each GetElementsByTagName call wraps
            // new HtmlElement objects. An element that was not read into the page falls back to
            // its name attribute.
            TextField field = fields.Find(f => f.Ele != null && f.Ele.Node == ele.Node);
            if (field == null)
            {
                SetValue(ele.GetAttributeString("name", string.Empty), value);
            }
            else
            {
                field.FieldValue = value;
            }
        }

        public void SetSelectByText(HtmlElement select, string text, int defaultIndex)
        {
            // Option text is trimmed but then compared exactly, so 精装修 does not match 精装.
            SetSelect(select, o => o.Text.Trim() == text, defaultIndex);
        }

        public void SetSelectByValue(HtmlElement select, string value, int defaultIndex)
        {
            SetSelect(select, o => OptionValue(o) == value, defaultIndex);
        }

        /// <summary>The first element that matches, else the one at defaultIndex (none for -1 or past the end).</summary>
        private static HtmlElement Choose(List<HtmlElement> elements, Predicate<HtmlElement> match, int defaultIndex)
        {
            HtmlElement found = elements.Find(match);
            // For options A, B and C with no match, defaultIndex 1 gives B, while -1 or 3 gives
            // null and the caller changes nothing.
            return found == null && defaultIndex >= 0 && defaultIndex < elements.Count ? elements[defaultIndex] : found;
        }

        private void SetSelect(HtmlElement select, Predicate<HtmlElement> match, int defaultIndex)
        {
            HtmlElement option = Choose(select.GetElementsByTagName("option"), match, defaultIndex);
            if (option != null)
            {
                SetFieldValue(select, OptionValue(option));
            }
        }

        /// <summary>The radios or checkboxes of the form named as first, in their order.</summary>
        private List<HtmlElement> GetGroup(HtmlElement first)
        {
            string name = first.GetAttributeString("name", string.Empty);
            // The group is every input of the form that shares the name, whatever its type, in
            // document order.
            return Form.GetElementsByTagName("input").FindAll(e => e.GetAttributeString("name", string.Empty) == name);
        }

        private static string NextText(HtmlElement ele)
        {
            // Only the immediate next sibling counts. A text node gives its trimmed text, and a
            // following element gives all its inner text.
            return ele.Node.NextSibling == null ? string.Empty : new HtmlElement(ele.Node.NextSibling).Text.Trim();
        }

        /// <summary>Checks the radio of first's group whose following text is text.</summary>
        public void SelectRadioByNextText(HtmlElement firstRadio, string text, int defaultIndex)
        {
            // The text is compared after trimming; when nothing matches, defaultIndex picks the
            // radio as Choose does.
            HtmlElement radio = Choose(GetGroup(firstRadio), r => NextText(r) == text, defaultIndex);
            if (radio != null)
            {
                // The radio's value replaces the field of its name, so one radio of the group is
                // posted; when none was checked before, the pair is appended.
                SetValue(radio.GetAttributeString("name", string.Empty), radio.GetAttributeString("value", "on"));
            }
        }

        /// <summary>Checks exactly the checkboxes of first's group whose following text is in texts.</summary>
        public void SelectedCheckboxByNextText(HtmlElement firstCheckbox, List<string> texts)
        {
            // Removing first unchecks the whole group, so boxes checked in the page but missing
            // from texts are dropped. The chosen boxes are appended after all other fields, and an
            // empty texts posts none.
            Remove(firstCheckbox.GetAttributeString("name", string.Empty));
            foreach (HtmlElement box in GetGroup(firstCheckbox))
            {
                if (texts.Contains(NextText(box)))
                {
                    Add(box.GetAttributeString("name", string.Empty), box.GetAttributeString("value", "on"), box);
                }
            }
        }

        /// <summary>The fields as a browser posts the form: name=value pairs joined by '&amp;', url-encoded in encoding.</summary>
        public string GetPostData(Encoding encoding)
        {
            List<string> pairs = new List<string>();
            foreach (TextField field in fields)
            {
                // A null value is posted as name= with nothing after it. UrlEncode writes spaces
                // as + and each byte of a non-ASCII char as %XX in encoding, so one Chinese char
                // in GBK becomes two escapes.
                pairs.Add(HttpUtility.UrlEncode(field.Name, encoding) + "=" + HttpUtility.UrlEncode(field.FieldValue ?? string.Empty, encoding));
            }
            return string.Join("&", pairs);
        }
    }
}
