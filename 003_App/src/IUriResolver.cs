/*
 * Builds Uri values from strings and holds a request context, a TypeLink handler and a TagInfo
 * proxy.
 */
using System;

internal interface IUriResolver
{
    bxr GetRequestContext();
    System.Uri CreateUri(string value);
    void SetHandler(TypeLink handler);
    void SetProxy(TagInfo proxy);
}
