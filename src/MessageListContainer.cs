/*
 * Keeps a growing list of coloured text lines and a window of a fixed number of visible lines over
 * it. Adding a line scrolls the window to the bottom. Scroll and page calls move the window by one
 * line or one window height through a shared clamp. Init must run first, since it creates the
 * list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MessageListContainer
{
    private List<Line> m_Lines;
        
    private int m_CurStartLine;
    private int m_ViewableLines;

    public MessageListContainer()
    {
       
    }

    public void Init(int num_visible_lines)
    {
        m_Lines = new List<Line>();
        m_ViewableLines = num_visible_lines;

        m_CurStartLine = 0;
    }

    public List<Line> GetViewableLines()
    {
        
        // The end is capped at the list size, so with 3 lines and 5 visible lines all 3 are
        // returned.
        int endingLine = Math.Min(m_CurStartLine + m_ViewableLines, m_Lines.Count);        
        List<Line> lines = new List<Line>();
       
        for (int i = m_CurStartLine; i < endingLine; i++)
        {
            lines.Add(m_Lines[i]);            
        }

        return lines;
    }
        
    public void AddString(string message, string color)
    {
        Line line = new Line();
        line.text = message;
        line.color = color;
        m_Lines.Add(line);
        // Each add pins the view to the newest lines: with 12 lines and 5 visible, the start
        // becomes 7.
        m_CurStartLine = Math.Max(0, m_Lines.Count - m_ViewableLines);
    }
    

    public void ScrollUp()
    {        
        AdjustStartLine(-1);
    }

    public void ScrollDown()
    {                    
        AdjustStartLine(1);
    }

    public void PageUp()
    {                
        AdjustStartLine(-m_ViewableLines);
    }

    public void PageDown()
    {                
        AdjustStartLine(m_ViewableLines);
    }

    /// <summary>
    /// Clamps the start to 0 at the top, and to Count minus visible lines at the bottom when
    /// the list overflows the view, else to 0.
    /// </summary>
    private void AdjustStartLine(int num_lines_to_scroll)
    {
        m_CurStartLine += num_lines_to_scroll;
        // Example: with 12 lines, 5 visible and a start of 7, PageUp moves the start to 2; another
        // PageUp gives -3, which is clamped to 0.
        m_CurStartLine = Math.Max(0, Math.Min(m_CurStartLine, m_Lines.Count - m_ViewableLines));

        if (m_Lines.Count > m_ViewableLines)
        {
            m_CurStartLine = Math.Min(m_Lines.Count - m_ViewableLines, m_CurStartLine);
        }
    }

    public class Line
    {
        public string text;
        public string color;

        public Line()
        {
        }
    }
}
