/*
 * Receives notice when a smart tag backend attaches, detaches or throws, and removes dynamic tags.
 */
using System;
using System.Windows;

namespace GalleRio
{
	public interface IUniversalSmartTagManager
	{
		void OnBackendAttached(IUniversalSmartTagBackend mgr);
		void OnBackendDetached();
		void OnBackendException(Exception ex);
		void RemoveDynamicTag(IUniversalSmartTag tag);
	}
}
