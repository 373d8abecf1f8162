#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdio.h>
#include <string.h>
#include <libxml/parser.h>
#include <libxml/xmlschemas.h>
#include <libxml/xpath.h>
#include <libxslt/transform.h>
#include <libxslt/xsltutils.h>

/* XML through libxml2 and libxslt: 1 when well-formed, valid or written, else 0; XMLXPATH$ gives the text of the first match ("" when none). */
static void rb_xml_quiet(void *context, const char *message, ...) { (void)context; (void)message; }
static xmlDocPtr rb_xml_read(const char *path) { xmlSetGenericErrorFunc(NULL, rb_xml_quiet); return xmlReadFile(path, NULL, XML_PARSE_NONET | XML_PARSE_NOERROR | XML_PARSE_NOWARNING); }
static double rb_xml_validate(const char *path) { xmlDocPtr doc = rb_xml_read(path); xmlFreeDoc(doc); return doc ? 1 : 0; }
static double rb_xml_validate_xsd(const char *path, const char *xsd) { xmlDocPtr doc = rb_xml_read(path); xmlSchemaParserCtxtPtr parser = xmlSchemaNewParserCtxt(xsd); xmlSchemaPtr schema = parser ? xmlSchemaParse(parser) : NULL; xmlSchemaValidCtxtPtr valid = schema ? xmlSchemaNewValidCtxt(schema) : NULL; int ok = doc && valid && xmlSchemaValidateDoc(valid, doc) == 0; if (valid) xmlSchemaFreeValidCtxt(valid); if (schema) xmlSchemaFree(schema); if (parser) xmlSchemaFreeParserCtxt(parser); xmlFreeDoc(doc); return ok ? 1 : 0; }
static double rb_xml_transform_xslt(const char *path, const char *xsl, const char *out) { xmlDocPtr doc = rb_xml_read(path), style = rb_xml_read(xsl), result = NULL; xsltStylesheetPtr sheet = style ? xsltParseStylesheetDoc(style) : NULL; int ok = doc && sheet && (result = xsltApplyStylesheet(sheet, doc, NULL)) && xsltSaveResultToFilename(out, result, sheet, 0) >= 0; xmlFreeDoc(result); if (sheet) xsltFreeStylesheet(sheet); else xmlFreeDoc(style); xmlFreeDoc(doc); return ok ? 1 : 0; }
static const char *rb_xml_xpath_text(const char *path, const char *xpath) { static char text[4][4096]; static unsigned next; char *out = text[next++ % 4]; xmlDocPtr doc = rb_xml_read(path); xmlXPathContextPtr context = doc ? xmlXPathNewContext(doc) : NULL; xmlXPathObjectPtr found = context ? xmlXPathEvalExpression((const xmlChar *)xpath, context) : NULL; xmlChar *value = !found ? NULL : found->type == XPATH_NODESET ? (found->nodesetval && found->nodesetval->nodeNr ? xmlNodeGetContent(found->nodesetval->nodeTab[0]) : NULL) : xmlXPathCastToString(found); snprintf(out, 4096, "%s", value ? (const char *)value : ""); xmlFree(value); xmlXPathFreeObject(found); xmlXPathFreeContext(context); xmlFreeDoc(doc); return out; }
