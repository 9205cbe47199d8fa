// 010, 011 and 012 were written for implicit usings; only the namespaces they need, that
// leave 007 and 009 unharmed.
global using System;
