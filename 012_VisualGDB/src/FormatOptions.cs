/// <summary>
/// What a formatting request covers: text changed by typing (Default), an inserted snippet, or an
/// explicit selection.
/// </summary>
public enum FormatOptions
{
	Default,
	Snippet,
	Selection,
}
