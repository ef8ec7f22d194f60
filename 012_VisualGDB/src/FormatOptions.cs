/// <summary>
/// What a formatting request covers: pasted text (Default), an inserted snippet, or an
/// explicit selection.
/// </summary>
public enum FormatOptions
{
	Default,
	Snippet,
	Selection,
}
