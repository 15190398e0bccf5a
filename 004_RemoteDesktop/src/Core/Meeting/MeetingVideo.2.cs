namespace RemoteDesktop.Core.Meeting;
