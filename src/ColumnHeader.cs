using Celestial.Common;
using Celestial.Threading;

namespace ajaxLib
{
    public class ColumnHeader
    {
        /// <summary>
        /// display as text only
        /// </summary>
        public const int DISPLAY_TYPE_TEXT = 0;
        /// <summary>
        /// display with hyperlink
        /// </summary>
        public const int DISPLAY_TYPE_HYPERLINK = 1;
        /// <summary>
        /// display with image hyperlink
        /// </summary>
        public const int DISPLAY_TYPE_IMAGE_LINK = 2;
        /// <summary>
        /// display a hyperlink that can trigger a javascript
        /// </summary>
        public const int DISPLAY_TYPE_CALL_JAVASCRIPT = 3;
        /// <summary>
        /// display as a check box
        /// </summary>
        public const int DISPLAY_TYPE_CHECKBOX = 4;
        /// <summary>
        /// display as a text box
        /// </summary>
        public const int DISPLAY_TYPE_TEXTBOX = 5;
        /// <summary>
        /// display as a drop down list
        /// </summary>
        public const int DISPLAY_TYPE_DROPDOWNLIST = 6;

        /// <summary>
        /// display as a radio button list
        /// </summary>
        public const int DISPLAY_TYPE_RADIO_BUTTON_LIST = 7;

        /// <summary>
        /// formatting string, for date only, in yyyy-MM-dd
        /// </summary>
        public const string FORMAT_STRING_DATE = "d";
        /// <summary>
        /// formatting string, for date only, in yyyy-MM-dd(day of week)
        /// </summary>
        public const string FORMAT_STRING_DATE_WITH_WEEKDAY = "dd";
        /// <summary>
        /// formatting string, for date and time, in yyyy-MM-dd HH:mm:ss
        /// </summary>
        public const string FORMAT_STRING_DATETIME = "dt";
        /// <summary>
        /// formatting string, for date and time, in yyyy-MM-dd(day of week) HH:mm:ss
        /// </summary>
        public const string FORMAT_STRING_DATETIME_WITH_WEEKDAY = "ddt";
        /// <summary>
        /// formatting string, for date and time, in HH:mm:ss
        /// </summary>
        public const string FORMAT_STRING_TIME = "t";
        /// <summary>
        /// formatting string, for monetary value, in #,###0.00
        /// </summary>
        public const string FORMAT_STRING_MONEY = "m";
        /// <summary>
        /// formatting string, for monetary value, in #,###
        /// </summary>
        public const string FORMAT_STRING_MONEY_0_DECIMAL = "m0";
        /// <summary>
        /// formatting string, for monetary value, in #,###.0000
        /// </summary>
        public const string FORMAT_STRING_MONEY_4_DECIMAL = "m4";




        /// <summary>
        /// Both values start empty so that a column left unset serializes as "" instead of null.
        /// </summary>
        public ColumnHeader()
        {
            header_text = string.Empty;
            field_name = string.Empty;
        }

        public string field_name { get; set; }

        /// <summary>
        /// use this field in the case when we use the id hidden field to store the ID value,
        /// and use this field to store the display value.
        /// </summary>
        public string value_field_name { get; set; }

        /// <summary>
        /// for display type option, when we need a HTML control object we need to have a control name.
        /// </summary>
        public string ctl_name { get; set; }
        /// <summary>
        /// when the display type is drop down list, this provides further data, a list of field name of output the combo box.
        /// the first one is the data being processed by the drop down list box. while the other fields are output to the hidden field
        /// for post back or other purposes.
        /// field names are separated by semi-colon.
        /// </summary>
        public string hid_fields { get; set; }

        /// <summary>
        /// navigate to URL, should be provide if display_type is set to DISPLAY_TYPE_HYPERLINK
        /// </summary>
        public string nav_url { get; set; }
        /// <summary>
        /// the key is to be separated by semi-colon.
        /// </summary>
        public string nav_key0 { get; set; }
        /// <summary>
        /// the key is to be separated by semi-colon.
        /// </summary>
        public string nav_key1 { get; set; }
        /// <summary>
        /// the key is to be separated by semi-colon.
        /// </summary>
        public string nav_key2 { get; set; }
        /// <summary>
        /// the key is to be separated by semi-colon.
        /// </summary>
        public string nav_key3 { get; set; }
        /// <summary>
        /// when clicking on a button, should it be opened in a jQuery modal dialog
        /// (via ajaxLib.jquery.js)
        /// </summary>
        public bool show_as_popup { get; set; }

        /// <summary>
        /// image URL, should be provide if display_type is set to DISPLAY_TYPE_IMAGE_LINK
        /// </summary>
        public string img_url { get; set; }

        /// <summary>
        /// render a tooltip on this item.
        /// </summary>
        public string tips { get; set; }

        /// <summary>
        /// is supported, style determines how we should generate the java script
        /// </summary>
        public bool full_js_script { get; set; }
        /// <summary>
        /// Script for DISPLAY_TYPE_CALL_JAVASCRIPT; full_js_script decides how the client builds
        /// the call.
        /// </summary>
        public string js_script { get; set; }

        /// <summary>
        /// url for passing keys to get child query results when the combobox is to be refreshed.
        /// </summary>
        public string load_cbo_item_url { get; set; }

        /// <summary>
        /// Shown in the column heading; header_script, when set, is the script for the heading.
        /// </summary>
        public string header_text { get; set; }
        public string header_script { get; set; }
        /// <summary>
        /// css class to be applied to header
        /// </summary>
        public string header_class { get; set; }
        /// <summary>
        /// css style to be applied to header
        /// </summary>
        public string header_style { get; set; } 

        /// <summary>
        /// determines how to display
        /// </summary>
        public int display_type { get; set; }
        /// <summary>
        /// string for formatting.
        /// </summary>
        public string fmt_str { get; set; }

        /// <summary>
        /// css class attached to the cell.
        /// </summary>
        public string cell_class { get; set; }

        /// <summary>
        /// css style attached to the cell.
        /// </summary>
        public string cell_style { get; set; }
        /// <summary>
        /// can only be one of the following values: center, left, right, justified
        /// </summary>
        public string text_align { get; set; }
        /// <summary>
        /// please use like this "10px", "5%", etc. a unit is needed after the numeric value.
        /// null or empty space is allowed to use the default value.
        /// </summary>
        public string width { get; set; }

        /// <summary>
        /// Builds an inline CSS string from width and text_align, skipping empty values; e.g. width
        /// "10px" with text_align "right" gives "width:10px;text-align:right;".
        /// </summary>
        public string style
        {
            get
            {
                string s = string.Empty;
                if (width != null && width.Length > 0)
                {
                    s = "width:" + width + ";";
                }
                if (text_align != null && text_align.Length > 0)
                {
                    s = s + "text-align:" + text_align + ";";
                }
                return s;
            }
        }
    }
}
