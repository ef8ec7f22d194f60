/*
 * Declares an empty attribute with no parameters or stored values, usable as a tag.
 */
using System;

public class MarkerAttribute : Attribute
{
    public MarkerAttribute()
    {
    }
}
