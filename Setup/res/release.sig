placeholder: the signature of release.properties
