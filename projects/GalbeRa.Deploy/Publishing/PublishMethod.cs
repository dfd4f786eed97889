/*
 * Publishing goes either through the API or over SSH.
 */
namespace GalbeRa.Deploy.Publishing;

public enum PublishMethod { Api, Ssh }
