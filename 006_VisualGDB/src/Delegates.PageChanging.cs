public delegate void PageChangingEventHandler(object sender, PageChangingEventArgs e);
