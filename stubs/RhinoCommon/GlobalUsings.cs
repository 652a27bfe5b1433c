// The usings every stand-in file leans on.
global using System;
global using System.Collections.Generic;
global using System.Linq;
