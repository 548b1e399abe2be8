/*
 * Shrinks CSS, HTML and JavaScript text line by line: each minifier splits the input on '\n',
 * trims every line, drops blank lines and whole-line comments, and joins what is left. A comment
 * that spans lines is tracked with an outsideComment flag, so lines are skipped until the closing
 * marker. If an exception occurs, the method returns the original input and records a message in a
 * status list that GetStatus exposes. MinifyContents picks the minifier by content type and uses
 * the HTML one for any other value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Celestial;

namespace ajaxLib.Common {
  public class CMinifier {
    /// <summary>
    /// Created lazily by AppendStatus, so GetStatus returns null until a message is added; messages
    /// keep piling up across calls on the same instance.
    /// </summary>
    List<String> _status;
    public String MinifyCss(String contents0) {
      if(String.IsNullOrEmpty(contents0)) return String.Empty;
      var contents = String.Empty;
      StringBuilder sb = new StringBuilder(500000);
      String[] Lines;
      int k;
      bool skipLine;
      bool outsideComment;
      bool breakAfter;
      string str;
      Lines = contents0.Split('\n');
      skipLine = false;
      outsideComment = true;
      breakAfter = false;
      k = -1;
      try {
        while(k + 1 < Lines.Length) {
          k = k + 1;
          // Every ": " in the line becomes ":", so "color: red;" turns into "color:red;".
          str = Lines[k].Trim().Replace(": ", ":");
          // skipLine is reset only outside a block comment, so inside one it stays true from the
          // opening line on.
          if(outsideComment) {
            skipLine = false;
          }
          if(str.Length ==  0 || str == "\r") {
            skipLine = true;
          }
          else if(str.StartsWith("//")) {
            skipLine = true;
          }
          else if(str.StartsWith("/*") && (!str.Contains("*/") || str.IndexOf("*/") == str.Length - 2)) {
            skipLine = true;
            if(!str.Contains("*/")) {
              outsideComment = false;
            }
            else {
              outsideComment = true;
            }
          }
          else if(!outsideComment && str.EndsWith("*/")) {
            skipLine = true;
            outsideComment = true;
          }
          else if(str.EndsWith("{")) {
            breakAfter = false;
          }
          else if(str.StartsWith("}")) {
            breakAfter = true;
          }
          else if(!str.EndsWith(";")) {
            // k is zero-based, so the reported number is one less than the 1-based line number.
            AppendStatus("@@ missing ';' symbol at line #" + k.ToString());
          }
          if(!skipLine) {
            sb.Append(str);
            if(breakAfter) {
              sb.Append("\n");
            }
          }
        }
        contents = sb.ToString();
      }
      catch(Exception ex) {
        AppendStatus("Failed: " + ex.Message);
        // On failure, the caller gets back the unchanged input.
        contents = contents0;
      }
      return contents;
    }
    public String MinifyHtml(String contents0) {
      if(String.IsNullOrEmpty(contents0)) return String.Empty;
      var contents = String.Empty;
      StringBuilder sb = new StringBuilder(500000);
      String[] Lines;
      int k;
      bool skipLine;
      bool outsideComment;
      string str;
      Lines = contents0.Split('\n');
      skipLine = false;
      outsideComment = true;
      k = -1;
      try {
        while(k + 1 < Lines.Length) {
          k = k + 1;
          str = Lines[k].Trim();
          if(outsideComment) {
            skipLine = false;
          }
          if(str.Length ==  0 || str == "\r") {
            skipLine = true;
          }
          else if(str.StartsWith("<!--") && (!str.Contains("-->") || str.IndexOf("-->") == str.Length - 3)) {
            skipLine = true;
            if(!str.Contains("-->")) {
              outsideComment = false;
            }
            else {
              outsideComment = true;
            }
          }
          else if(!outsideComment && str.EndsWith("-->")) {
            skipLine = true;
            outsideComment = true;
          }
          if(!skipLine) {
            // No separator is added, so "Hello" and "world" on separate lines become "Helloworld".
            sb.Append(str);
          }
        }
        contents = sb.ToString();
      }
      catch(Exception ex) {
        AppendStatus("Failed: " + ex.Message);
        contents = contents0;
      }
      return contents;
    }
    public String MinifyJs(String contents0) {
      if(String.IsNullOrEmpty(contents0)) return String.Empty;
      var contents = String.Empty;
      StringBuilder sb = new StringBuilder(500000);
      String[] Lines;
      int k;
      bool skipLine, appendNewLine;
      bool outsideComment;
      string str;
      Lines = contents0.Split('\n');
      skipLine = false;
      outsideComment = true;
      k = -1;
      try {
        while(k + 1 < Lines.Length) {
          k = k + 1;
          str = Lines[k].Trim();
          // Every kept line gets a trailing newline unless the check below clears this flag.
          appendNewLine = true;
          if(outsideComment) {
            skipLine = false;
          }
          if(str.Length ==  0 || str == "\r") {
            skipLine = true;
          }
          else if(str.StartsWith("//")) {
            skipLine = true;
          }
          else if(str.StartsWith("/*") && (!str.Contains("*/") || str.IndexOf("*/") == str.Length - 2)) {
            skipLine = true;
            if(!str.Contains("*/")) {
              outsideComment = false;
            }
            else {
              outsideComment = true;
            }
          }
          else if(!outsideComment && str.EndsWith("*/")) {
            skipLine = true;
            outsideComment = true;
          }
          else {
            // Peeks at the next raw line; if it is just "}", "};" or "});", the newline is left
            // out, so "x();" then "}" gives "x();}\n".
            if(k + 1 < Lines.Length) {
              var nextLine = Lines[k + 1].Trim();
              if(nextLine.Length > 0) {
                if(nextLine == "}" || nextLine == "};" || nextLine == "});") {
                  appendNewLine = false;
                }
              }
            }
          }
          if(!skipLine) {
            sb.Append(str);
            if(appendNewLine) {
              sb.Append("\n");
            }
          }
        }
        contents = sb.ToString();
      }
      catch(Exception ex) {
        AppendStatus("Failed: " + ex.Message);
        contents = contents0;
      }
      return contents;
    }
    public String MinifyContents(String contents0, MinifyContentTypeEnum content_type) {
      // Empty or null input returns an empty string before any dispatch.
      if(String.IsNullOrEmpty(contents0)) return String.Empty;
      switch(content_type) {
        case MinifyContentTypeEnum.CSS:
          return MinifyCss(contents0);
        case MinifyContentTypeEnum.HTML:
          return MinifyHtml(contents0);
        case MinifyContentTypeEnum.JS:
          return MinifyJs(contents0);
      }
      return MinifyHtml(contents0); // just a fallback
    }
    protected void AppendStatus(String s) {
      if(_status == null) _status = new List<String>();
      _status.Add(s);
    }
    public List<String> GetStatus() {
      return _status;
    }
  }
}
