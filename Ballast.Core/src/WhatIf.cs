namespace Ballast.Core;
